/*
 * Parses the resend arguments, checks the configuration, then processes each shift id in turn. For
 * each id it looks up the shift, resolves the recipients, downloads the PDF through
 * Worker.DownloadPdfAsync, and either saves the file locally or sends it flagged as a resend.
 * Configuration is read with the same keys as the worker, except that the API key is required only
 * when actually sending. Each id is handled independently: a failure is logged and counted, and
 * the loop moves on. The exit code is 0 when every id succeeds, 1 when any fails or configuration
 * is missing, and 2 for bad arguments.
 */
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telbetec.ShiftReportEmailService.Helpers;
using Telbetec.ShiftReportEmailService.Models;

namespace Telbetec.ShiftReportEmailService;

/// <summary>
/// One-shot manual resend command, runnable from the same executable:
///
///     ShiftReportEmailService.exe resend 92964 92965
///
/// Regenerates each shift's PDF from the same endpoint the worker uses and re-emails
/// it, bypassing the "already sent" guard. Recipients default to the ones configured for the shift's
/// report; --to overrides them with explicit addresses, --dry-run saves the PDF locally instead of sending.
/// </summary>
public static class ResendCommand
{
    /// <summary>
    /// Compared with the lower-cased, prefix-stripped first argument in RunCliAsync, so it must
    /// stay lower case.
    /// </summary>
    public const string Name = "resend";

    public static async Task<int> RunAsync(IServiceProvider services, string[] args)
    {
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Resend");
        var configuration = services.GetRequiredService<IConfiguration>();

        // One pass: ids interleave with --to / --dry-run anywhere, e.g.
        // `resend 94892 94893 --to a@x.com 94894`.
        var report = ReportConfig.Telbetec;
        var shiftIds = new List<int>();
        // Null means no --to was given and the configured recipients are used; a later --to
        // replaces an earlier one.
        List<string>? to = null;
        bool dryRun = false;

        for (int i = 0; i < args.Length; i++)
        {
            string current = args[i];

            if (current.Equals("--dry-run", StringComparison.OrdinalIgnoreCase))
            {
                dryRun = true;
            }
            else if (current.Equals("--to", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                to = args[++i].Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }
            else if (int.TryParse(current, out int id))
            {
                // Duplicate ids are kept, so the same shift is processed twice.
                shiftIds.Add(id);
            }
            else
            {
                Console.Error.WriteLine($"Unknown argument '{current}'.");
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }

        // No shift ids, or a --to whose value held only separators such as ",", is a usage error.
        if (shiftIds.Count == 0 || to != null && to.Count == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        string? webBaseUrl = configuration["ShiftReportService:WebBaseUrl"];
        var sendSettings = SendSettings.From(configuration);
        var emailFrom = configuration.GetSection("ShiftReportService:EmailFrom").Get<EmailContact>();

        // The API key is skipped in a dry run because nothing is sent; the base URL and sender are
        // still required.
        if (string.IsNullOrEmpty(webBaseUrl) || emailFrom == null || (!dryRun && string.IsNullOrEmpty(sendSettings.ApiKey)))
        {
            logger.LogError("Missing required configuration (WebBaseUrl / {KeySetting} / EmailFrom).", sendSettings.KeySetting);
            return 1;
        }

        logger.LogInformation("Resending {Count} {Report} shift report(s) through {Channel}{DryRun}",
            shiftIds.Count, report.Key, sendSettings.Channel, dryRun ? " (dry run, nothing is sent)" : "");

        // The one ExecutionProcedureService resolved here serves every shift id in the loop.
        using var scope = services.CreateScope();
        var executionService = scope.ServiceProvider.GetRequiredService<ExecutionProcedureService>();

        int failures = 0;

        foreach (int shiftId in shiftIds)
        {
            try
            {
                var shift = await ShiftReportEmailHelper.GetShiftDataByShiftIdAsync(executionService, shiftId, logger);
                if (shift == null)
                {
                    logger.LogError("Shift {ShiftId} not found.", shiftId);
                    failures++;
                    continue;
                }

                // A resend covers the closed shift itself, not the one running now.
                shift.PreviousShiftId = shiftId;

                // Explicit --to replaces the configured recipients entirely (nothing BCC'd);
                // otherwise resend to whoever the worker would email, with the same BCC rule.
                var recipients = to?.ToList() ?? [];
                var bcc = new List<string>();
                if (to == null)
                {
                    (recipients, bcc) = await ShiftReportEmailHelper.GetRecipientsAsync(executionService, report.Schema, logger);
                }

                // With configured recipients, a report that has only BCC addresses is rejected
                // here, whereas the worker proceeds when either list is non-empty.
                if (recipients.Count == 0)
                {
                    logger.LogError("Shift {ShiftId}: no recipients.", shiftId);
                    failures++;
                    continue;
                }

                // The original send time goes into the log line and the email; when it is null,
                // the log shows "unknown".
                var firstSentAt = await ShiftReportEmailHelper.GetLastSentAtAsync(executionService, report.Schema, shiftId, logger);

                // This uses the same URL the worker builds, so the resent PDF comes from the same
                // endpoint.
                byte[] attachment = await Worker.DownloadPdfAsync(webBaseUrl, report.PdfApiPath, shiftId);
                logger.LogInformation("Shift {ShiftId} ({Date:yyyy-MM-dd} {Shift}-{Crew}, first sent {FirstSent} UTC): PDF {Size} bytes, to {To}, bcc {Bcc}",
                    shiftId, shift.CurrentProductionDate, shift.CurrentShift, shift.CurrentCrew,
                    firstSentAt?.ToString("yyyy-MM-dd HH:mm") ?? "unknown", attachment.Length, string.Join(", ", recipients), string.Join(", ", bcc));

                if (dryRun)
                {
                    // The folder is relative, so it is created under the process's current
                    // directory. Files are named like MELTSHOP-92964.pdf and are overwritten on a
                    // rerun.
                    Directory.CreateDirectory("resend-preview");
                    string path = Path.Combine("resend-preview", $"{report.Key}-{shiftId}.pdf");
                    await File.WriteAllBytesAsync(path, attachment);
                    logger.LogInformation("Saved {Path}", Path.GetFullPath(path));
                    continue;
                }

                // Unlike the worker, no InsertEmailRecordAsync call follows the send.
                bool sent = await ShiftReportEmailHelper.SendEmailWithAttachmentAsync(attachment, shift, report.Key, logger, sendSettings.ApiKey, emailFrom, recipients, bcc, sendSettings.RelayUrl, resend: true, firstSentAtUtc: firstSentAt);
                if (!sent)
                {
                    failures++;
                }
            }
            catch (Exception ex)
            {
                // An exception from the lookup, from the download (a non-success HTTP status
                // throws) or from the file write counts as one failure, and the next id continues.
                logger.LogError(ex, "Shift {ShiftId}: resend failed.", shiftId);
                failures++;
            }
        }

        // For example, 3 ids with 1 failure logs "2 ok, 1 failed". A dry-run save counts as ok.
        logger.LogInformation("Resend finished: {Ok} ok, {Failed} failed.", shiftIds.Count - failures, failures);
        return failures == 0 ? 0 : 1;
    }

    private const string Usage = "Usage: ShiftReportEmailService.exe resend <ShiftId> [more...] [--to a@x.com,b@y.com] [--dry-run]";
}
