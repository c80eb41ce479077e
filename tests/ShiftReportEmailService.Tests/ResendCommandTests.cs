/*
 * Runs the resend command through Env.Run against seeded shift data and checks its exit code, its
 * printed output, the mail messages read back by Messages() and the send log. Exit code 0 means
 * every shift went out, 1 means a run-time failure such as an unknown shift or missing
 * configuration, and 2 means bad arguments with the usage text printed.
 */
using Xunit;
using static Telbetec.ShiftReportEmailService.Tests.Env;

namespace Telbetec.ShiftReportEmailService.Tests;

public class ResendCommandTests
{
    [Fact]
    public void Resend_WithTo_SendsEachShiftAsResentAndWritesNoSendLog()
    {
        Seed();
        // A prior Success row at 20:05 UTC for shift 2001 makes its note name the first send,
        // shown as 3:05 PM EST (UTC minus five in December); shift 2000 has no row, so its note
        // gives no time.
        LogSend(2001, new DateTime(2026, 12, 2, 20, 5, 0, DateTimeKind.Utc), "Success");

        // Messages come out in the order the ids are given, and the --to value is split on the
        // comma, with the space trimmed, into two addresses.
        var (exitCode, output, _) = Run(Settings(), "resend", "2001", "2000", "--to", "qa@mill.test, boss@mill.test");

        Assert.True(exitCode == 0, output);
        var messages = Messages();
        Assert.Equal(2, messages.Count);
        Assert.Equal("[Resent] MELTSHOP Shift Report - 12/02/2026 - Day - Crew A", messages[0].GetProperty("subject").GetString());
        Assert.Equal("[Resent] MELTSHOP Shift Report - 12/01/2026 - Night - Crew C", messages[1].GetProperty("subject").GetString());
        Assert.StartsWith("Resent: This report was first sent on Dec 2, 2026 3:05 PM EST but", messages[0].GetProperty("textContent").GetString());
        Assert.StartsWith("Resent: This report was first sent but", messages[1].GetProperty("textContent").GetString());
        // An explicit --to replaces the database recipients and drops the bcc address as well.
        Assert.All(messages, m => Assert.Equal(["qa@mill.test", "boss@mill.test"], Emails(m, "to")));
        Assert.All(messages, m => Assert.Empty(Emails(m, "bcc")));
        Assert.Contains("MELTSHOP Shift Report - shift 2001", AttachmentText(messages[0]));
        // Only the row logged above remains, so this resend added no send-log row.
        Assert.Single(SendLog());
    }

    [Fact]
    public void Resend_WithoutTo_SendsToTheDatabaseRecipientsAndBcc()
    {
        Seed();

        // Without --to, the recipients and bcc seeded for the shift are used.
        var (exitCode, output, _) = Run(Settings(), "resend", "2001");

        Assert.True(exitCode == 0, output);
        var message = Assert.Single(Messages());
        Assert.Equal(["ops@mill.test", "lead@mill.test"], Emails(message, "to"));
        Assert.Equal(["archive@mill.test"], Emails(message, "bcc"));
    }

    [Fact]
    public void Resend_DryRun_SavesThePdfAndSendsNothing()
    {
        Seed();

        // The --resend spelling is accepted too; --dry-run writes the PDF to
        // resend-preview/MELTSHOP-2001.pdf under the work directory instead of mailing it.
        var (exitCode, output, workDir) = Run(Settings(), "--resend", "2001", "--dry-run");

        Assert.True(exitCode == 0, output);
        string pdf = File.ReadAllText(Path.Combine(workDir, "resend-preview", "MELTSHOP-2001.pdf"));
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("shift 2001", pdf);
        Assert.Empty(Messages());
    }

    [Fact]
    public void Resend_UnknownShift_FailsWithExitOneAndStillSendsTheOthers()
    {
        Seed();

        // The unknown id 9999 comes first, yet 2001 is still mailed; the failed id only turns the
        // exit code to 1.
        var (exitCode, _, _) = Run(Settings(), "resend", "9999", "2001");

        Assert.Equal(1, exitCode);
        Assert.Single(Messages());
    }

    /// <summary>
    /// Cases: no shift id, an unknown option, and a --to list holding only separators, which yields
    /// no address.
    /// </summary>
    [Theory]
    [InlineData("resend")]
    [InlineData("resend", "2001", "--bogus")]
    [InlineData("resend", "2001", "--to", ",;")]
    public void Resend_BadArguments_PrintUsageAndExitTwo(params string[] args)
    {
        Seed();

        var (exitCode, output, _) = Run(Settings(), args);

        Assert.Equal(2, exitCode);
        Assert.Contains("Usage: ShiftReportEmailService.exe resend <ShiftId>", output);
        Assert.Empty(Messages());
    }

    [Fact]
    public void Resend_WithoutEmailFrom_ExitsOne()
    {
        Seed();

        var (exitCode, output, _) = Run(Settings(remove: "EmailFrom"), "resend", "2001");

        Assert.Equal(1, exitCode);
        Assert.Contains("Missing required configuration", output);
        Assert.Empty(Messages());
    }

    [Fact]
    public void UnknownCommand_PrintsUsageAndExitsTwo()
    {
        // No seeding is done here, since the unknown word alone decides the result.
        var (exitCode, output, _) = Run(Settings(), "sendnow");

        Assert.Equal(2, exitCode);
        Assert.Contains("Unknown argument 'sendnow'", output);
        Assert.Contains("ShiftReportEmailService.exe resend <ShiftId> [more...]", output);
    }

    [Fact]
    public void MissingAppSettings_LogsTheFatalErrorAndExitsOne()
    {
        // Null settings leave the run without an appsettings file, which ends in the fatal-error
        // log line and exit 1.
        var (exitCode, output, _) = Run(null, "resend", "2001");

        Assert.Equal(1, exitCode);
        Assert.Contains("Application terminated unexpectedly", output);
    }
}
