/*
 * Starts the background worker through WorkerHost on seeded data and checks which shift it mails,
 * the send-log rows it writes and the log lines it prints when a gate stops it. Each host is
 * disposed by await using before the asserts, so the pass has stopped and the captured messages
 * and rows are final.
 */
using Xunit;
using static Telbetec.ShiftReportEmailService.Tests.Env;

namespace Telbetec.ShiftReportEmailService.Tests;

public class WorkerTests
{
    [Fact]
    public async Task Pass_MailsThePreviousShiftOnceAndLogsTheSend()
    {
        Seed();

        await using (var worker = new WorkerHost(Settings()))
        {
            // Polls until the pass has written its row; leaving the block then stops the worker.
            Assert.True(await WorkerHost.WaitAsync(() => SendLog().Count > 0), "no send-log row");
        }

        // A row holds the shift id, the recipients joined with "; " and the status.
        Assert.Equal([(2001, "ops@mill.test; lead@mill.test", "Success")], SendLog());
        var message = Assert.Single(Messages());
        Assert.Equal("MELTSHOP Shift Report - 12/02/2026 - Day - Crew A", message.GetProperty("subject").GetString());
        Assert.Equal(["ops@mill.test", "lead@mill.test"], Emails(message, "to"));
        Assert.Equal(["archive@mill.test"], Emails(message, "bcc"));
        Assert.Equal("reports@meltshop.local", message.GetProperty("sender").GetProperty("email").GetString());
        Assert.Contains("MELTSHOP Shift Report - shift 2001", AttachmentText(message));

        // A second host over the same data finds the Success row and skips the shift, so one
        // message and one row remain.
        await using (var worker = new WorkerHost(Settings()))
        {
            Assert.True(await worker.WaitForLogAsync("shift 2001 already sent"));
        }
        Assert.Single(Messages());
        Assert.Single(SendLog());
    }

    /// <summary>
    /// Each case closes one gate: the flag is "0", there are no recipients (bcc is null too), or
    /// the previous shift ended 10 minutes ago, short of the 30-minute delay that 120 minutes
    /// clears.
    /// </summary>
    [Theory]
    [InlineData("0", "ops@mill.test", 120, "shift report email disabled")]
    [InlineData("1", null, 120, "has no recipients configured")]
    [InlineData("1", "ops@mill.test", 10, "waiting for 30 min delay")]
    public async Task Pass_SendsNothing_WhenAGateIsClosed(string enabled, string? recipients, int previousEndedMinutesAgo, string log)
    {
        Seed(enabled, recipients, bcc: recipients, previousEndedMinutesAgo);

        await using (var worker = new WorkerHost(Settings()))
        {
            Assert.True(await worker.WaitForLogAsync(log));
        }

        Assert.Empty(Messages());
        Assert.Empty(SendLog());
    }

    [Fact]
    public async Task Pass_SendsAgain_AfterAnErrorRow()
    {
        Seed();
        // An Error row does not count as sent, so the pass mails again and appends a Success row
        // after it.
        LogSend(2001, DateTime.UtcNow.AddMinutes(-60), "Error");

        await using (var worker = new WorkerHost(Settings()))
        {
            Assert.True(await WorkerHost.WaitAsync(() => SendLog().Count > 1), "no new send-log row");
        }

        Assert.Equal(["Error", "Success"], SendLog().Select(row => row.Status));
        Assert.Single(Messages());
    }

    [Fact]
    public async Task Pass_LogsAnErrorRow_WhenTheRelayRefusesTheKey()
    {
        Seed();

        // With a key the relay refuses, the failure is kept as an Error row with the same
        // recipients and no message arrives.
        await using (var worker = new WorkerHost(Settings(set: ("BrevoSettings:RelayApiKey", "wrong-key"))))
        {
            Assert.True(await WorkerHost.WaitAsync(() => SendLog().Count > 0), "no send-log row");
        }

        Assert.Equal([(2001, "ops@mill.test; lead@mill.test", "Error")], SendLog());
        Assert.Empty(Messages());
    }

    /// <summary>
    /// Any one of these keys missing stops the pass before it mails or logs a send.
    /// </summary>
    [Theory]
    [InlineData("WebBaseUrl")]
    [InlineData("BrevoSettings:RelayApiKey")]
    [InlineData("EmailFrom")]
    public async Task Pass_SendsNothing_WhenConfigurationIsMissing(string key)
    {
        Seed();

        await using (var worker = new WorkerHost(Settings(remove: key)))
        {
            Assert.True(await worker.WaitForLogAsync("Missing required configuration"));
        }

        Assert.Empty(Messages());
        Assert.Empty(SendLog());
    }
}
