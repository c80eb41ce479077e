/*
 * Wraps the stored-procedure calls and the email send that deliver a shift report. Each data
 * method builds an ExecuteRequest and runs ExecutionProcedureService.ExecuteWithoutUser on a
 * thread-pool thread. It then reads only the first result table and, on any exception, logs it and
 * returns an empty, null or false value instead of throwing. The shift lookups produce the
 * ShiftInfo that SendEmailWithAttachmentAsync uses for the subject, headline, Eastern-time window
 * and attachment name, and GetRecipientsAsync supplies the To and Bcc lists. The schema's send log
 * is read by IsEmailAlreadySentAsync and GetLastSentAtAsync and written by InsertEmailRecordAsync,
 * and the send's firstSentAtUtc takes a UTC time of the kind GetLastSentAtAsync returns.
 */
using System.Net;
using MESF.Core.API.Models;
using MESF.Core.API.Services;
using Microsoft.Extensions.Logging;
using Telbetec.ShiftReportEmailService.Models;
using sib_api_v3_sdk.Api;
using sib_api_v3_sdk.Client;
using sib_api_v3_sdk.Model;

namespace Telbetec.ShiftReportEmailService.Helpers;

/// <summary>
/// Helper class for Shift Report Email operations.
/// </summary>
public static class ShiftReportEmailHelper
{
    /// <summary>
    /// Gets settings for the current application.
    /// </summary>
    public static async Task<Dictionary<string, string>> GetSettingsAsync(ExecutionProcedureService executionService, ILogger logger)
    {
        // The comparer makes lookups case-insensitive, so "reportkey" and "ReportKey" reach the
        // same entry. This dictionary is returned even after an error, so callers get an empty
        // dictionary, never null.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var request = new ExecuteRequest
            {
                Method = "UTL.GetSettings",
                Parameters = []
            };

            // ExecuteWithoutUser returns its response directly rather than a task, so Task.Run
            // keeps that blocking call off the caller's thread.
            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row != null)
                    {
                        // Rows with no SettingName column or a null name are skipped.
                        if (row.TryGetValue("SettingName", out var keyObj) && keyObj != null)
                        {
                            row.TryGetValue("Value", out var valueObj);
                            // Names and values are trimmed, a missing or null value becomes "",
                            // and a repeated name keeps the last row's value. For example, name "
                            // ReportKey " with value null stores settings["ReportKey"] = "".
                            settings[keyObj.ToString()!.Trim()] = valueObj?.ToString()?.Trim() ?? "";
                        }
                    }
                }
                // This return and the one below yield the same dictionary, which is still empty
                // when the response has no tables.
                return settings;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching settings");
        }
        return settings;
    }

    /// <summary>
    /// Retrieves email recipients for the shift report from the schema-specific resource table,
    /// returning the TO and BCC lists separately.
    /// </summary>
    public static async Task<(List<string> To, List<string> Bcc)> GetRecipientsAsync(
        ExecutionProcedureService executionService, string schema, ILogger logger)
    {
        try
        {
            // The procedure name is built from the schema, so each schema reads its own table,
            // always for the fixed resource "SHIFT_REPORT".
            var request = new ExecuteRequest
            {
                Method = $"{schema}.GetEmailRecipientsResources",
                Parameters = new List<Parameter>
                {
                    new() { Name = "Resource", Value = "SHIFT_REPORT" }
                }
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
            {
                // Only the first row is read, and any further rows are ignored.
                var row = response.Tables[0].Rows[0];
                if (row != null)
                {
                    // The TryGetValue results are not checked: a missing column leaves the value
                    // null, which SplitRecipients turns into an empty list.
                    row.TryGetValue("EmailRecipients", out var to);
                    row.TryGetValue("EmailRecipientsBCC", out var bcc);

                    return (SplitRecipients(to), SplitRecipients(bcc));
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching recipients for {Schema}", schema);
        }
        // Reached when there is no table, no row or a null first row, or after an exception, and
        // in every one of these cases both lists are empty.
        return (new List<string>(), new List<string>());
    }

    /// <summary>
    /// Splits the EmailRecipients/EmailRecipientsBCC string into a list, using ';' as the separator.
    /// </summary>
    private static List<string> SplitRecipients(object? raw)
    {
        // DBNull.Value covers a database NULL in the column, which would otherwise become "" and
        // then an empty list anyway.
        if (raw == null || raw == DBNull.Value)
            return [];

        return raw.ToString()!
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    /// <summary>
    /// Gets the current shift information.
    /// </summary>
    public static async Task<ShiftInfo?> GetCurrentShiftAsync(ExecutionProcedureService executionService, ILogger logger)
    {
        try
        {
            // With no parameters, the procedure itself decides which shift is current.
            var request = new ExecuteRequest
            {
                Method = "MES.GetShiftByParameters",
                Parameters = []
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
            {
                var row = response.Tables[0].Rows[0];
                // Only these four fields are filled, so CurrentEnd and CurrentProductionDate keep
                // their defaults. A NULL in PreviousShiftId or CurrentStart makes Convert throw,
                // and the catch below turns that into null.
                return new ShiftInfo
                {
                    PreviousShiftId = Convert.ToInt32(row["PreviousShiftId"]),
                    CurrentStart = Convert.ToDateTime(row["CurrentStart"]),
                    CurrentShift = row["CurrentShift"].ToString() ?? "",
                    CurrentCrew = row["CurrentCrew"].ToString() ?? ""
                };
            }

            // An empty result is only a warning, and the method falls through to return null.
            logger.LogWarning("No current shift found");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching current shift");
        }

        return null;
    }

    /// <summary>
    /// Gets shift information for a specific shift ID, including shift end timestamps.
    /// </summary>
    public static async Task<ShiftInfo?> GetShiftDataByShiftIdAsync(ExecutionProcedureService executionService, int shiftId, ILogger logger)
    {
        try
        {
            var request = new ExecuteRequest
            {
                Method = "MES.GetShiftByParameters",
                Parameters =
                [
                    new Parameter { Name = "ShiftId", Value = shiftId }
                ]
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
            {
                var row = response.Tables[0].Rows[0];
                // Unlike GetCurrentShiftAsync, this lookup also fills CurrentProductionDate and
                // CurrentEnd, which the email's subject, headline and shift window read.
                return new ShiftInfo
                {
                    PreviousShiftId = Convert.ToInt32(row["PreviousShiftId"]),
                    CurrentProductionDate = Convert.ToDateTime(row["CurrentProductionDate"]),
                    CurrentStart = Convert.ToDateTime(row["CurrentStart"]),
                    CurrentEnd = Convert.ToDateTime(row["CurrentEnd"]),
                    CurrentShift = row["CurrentShift"].ToString() ?? "",
                    CurrentCrew = row["CurrentCrew"].ToString() ?? ""
                };
            }

            logger.LogWarning("No shift data found for ShiftId {ShiftId}", shiftId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching shift data for ShiftId {ShiftId}", shiftId);
        }

        return null;
    }

    /// <summary>
    /// Checks the schema's send log for a successful send of the given shift's report.
    /// </summary>
    public static async Task<bool> IsEmailAlreadySentAsync(ExecutionProcedureService executionService, string schema, int shiftId, ILogger logger)
    {
        try
        {
            var request = new ExecuteRequest
            {
                Method = $"{schema}.GetShiftReportEmail",
                Parameters =
                [
                    new Parameter { Name = "ShiftId", Value = shiftId }
                ]
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            // One row whose Status equals "Success", ignoring case, is enough. Rows marked "Error"
            // do not count, so a failed attempt does not make the report look sent.
            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row != null)
                    {
                        if (row.TryGetValue("Status", out var statusObj) && statusObj != null &&
                            statusObj.ToString()?.Equals("Success", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking email status for shift {ShiftId}", shiftId);
            // A failed lookup gives the same false as a log with no successful send.
            return false;
        }
    }

    /// <summary>
    /// Appends a send-log row through the schema's InsertShiftReportEmail.
    /// </summary>
    public static async Task InsertEmailRecordAsync(ExecutionProcedureService executionService, string schema, int shiftId, bool emailSent, List<string> recipients, ILogger logger)
    {
        try
        {
            var request = new ExecuteRequest
            {
                Method = $"{schema}.InsertShiftReportEmail",
                Parameters =
                [
                    new Parameter { Name = "ShiftId", Value = shiftId },
                    new Parameter { Name = "SentAt", Value = DateTime.UtcNow },
                    new Parameter { Name = "Recipients", Value = string.Join("; ", recipients) },
                    new Parameter { Name = "Status", Value = emailSent ? "Success" : "Error" }
                ]
            };

            // The response is discarded, and a failure is only logged, so callers cannot tell
            // whether the row was written.
            await Task.Run(() => executionService.ExecuteWithoutUser(request));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error inserting email record for shift {ShiftId}", shiftId);
        }
    }

    /// <summary>
    /// Reads the send log for a shift and returns when that shift's report last went out successfully,
    /// or null if it has not.
    /// </summary>
    public static async Task<DateTime?> GetLastSentAtAsync(ExecutionProcedureService executionService, string schema, int shiftId, ILogger logger)
    {
        try
        {
            var request = new ExecuteRequest
            {
                Method = $"{schema}.GetShiftReportEmail",
                Parameters =
                [
                    new Parameter { Name = "ShiftId", Value = shiftId }
                ]
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            // The value starts as null and is raised to the latest SentAt among the successful
            // rows. For example, Success at 08:00, Error at 09:00 and Success at 07:00 give 08:00.
            DateTime? latest = null;
            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row == null) continue;
                    if (!row.TryGetValue("Status", out var statusObj) || statusObj == null) continue;
                    if (statusObj.ToString()?.Equals("Success", StringComparison.OrdinalIgnoreCase) != true) continue;
                    // A SentAt that is not a boxed DateTime, such as DBNull, skips the row.
                    if (!row.TryGetValue("SentAt", out var sentObj) || sentObj is not DateTime sentAt) continue;
                    if (latest == null || sentAt > latest.Value)
                        latest = sentAt;
                }
            }

            // This is still null when no successful row with a usable SentAt exists.
            return latest;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading the send log for shift {ShiftId}", shiftId);
            return null;
        }
    }

    /// <summary>
    /// Sends the shift report email, with an optional PDF attachment, via the Brevo API or a configured relay.
    /// </summary>
    public static async Task<bool> SendEmailWithAttachmentAsync(byte[]? pdfBytes, ShiftInfo shiftInfo, string reportKey, ILogger logger, string apiKey, EmailContact sender, List<string> recipients, List<string> bccRecipients, string? relayUrl = null, bool resend = false, DateTime? firstSentAtUtc = null)
    {
        try
        {
            // Send through the configured relay instead of Brevo's endpoint when one is set,
            // using the same API key.
            var configuration = new Configuration
            {
                ApiKey = new Dictionary<string, string> { { "api-key", apiKey } }
            };
            if (!string.IsNullOrWhiteSpace(relayUrl))
            {
                configuration.BasePath = relayUrl.TrimEnd('/');
            }
            var apiInstance = new TransactionalEmailsApi(configuration);

            // ConvertTimeFromUtc throws ArgumentException for a value whose Kind is Local, and the
            // catch below then returns false, so the email is not sent.
            var estZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            var currentStartEasternTime = TimeZoneInfo.ConvertTimeFromUtc(shiftInfo.CurrentStart, estZone);
            var currentEndEasternTime = TimeZoneInfo.ConvertTimeFromUtc(shiftInfo.CurrentEnd, estZone);
            // Any code other than "N", including "D" or an empty string, is labelled Day.
            var shiftLabel = shiftInfo.CurrentShift == "N" ? "Night" : "Day";

            // The subject leads with the production date, not the shift window, and the friendly
            // label (Night/Day) rather than the raw DB code (N/D).
            var subject = $"{reportKey} Shift Report - {shiftInfo.CurrentProductionDate:MM/dd/yyyy} - {shiftLabel} - Crew {shiftInfo.CurrentCrew}";

            // Bold headline with the day name, followed by the shift window on its own line.
            var friendlyDate = $"{reportKey} Shift Report - {shiftInfo.CurrentProductionDate:dddd, MMMM d} - {shiftLabel} - Crew {shiftInfo.CurrentCrew}";
            var autoLine = $"<p style=\"margin: 0 0 4px 0; font-size: 16px; font-weight: bold;\">{friendlyDate}</p>" +
                           $"<p style=\"margin: 0; color: #4a4a4a; font-size: 14px; font-weight: normal;\">generated automatically for {currentStartEasternTime:MM/dd/yyyy HH:mm} - {currentEndEasternTime:MM/dd/yyyy HH:mm} ET.</p>";
            var htmlContent = $"<html><body>{autoLine}</body></html>";
            // The plain-text part keeps the raw codes: shift "N" with crew "A" gives "N-A", while
            // the subject says "Night - Crew A".
            var textContent = $"{reportKey} Shift Report - {shiftInfo.CurrentProductionDate:yyyy-MM-dd} {shiftInfo.CurrentShift}-{shiftInfo.CurrentCrew} generated automatically.";

            if (resend)
            {
                // The detail ends with a space so the notice reads "first sent on … EDT but".
                // Without a time it reads "first sent but".
                var firstSentDetail = firstSentAtUtc.HasValue
                    ? $"on {TimeZoneInfo.ConvertTimeFromUtc(firstSentAtUtc.Value, estZone):MMM d, yyyy h:mm tt} {EasternAbbreviation(estZone, firstSentAtUtc.Value)} "
                    : "";
                var resendNotice = $"This report was first sent {firstSentDetail}but some recipients' mail servers rejected it. We are sending it again. If you already received it, you can ignore this copy.";

                // The prefix is added to the subject built above, so a resent report's subject
                // differs from the original only by "[Resent] ".
                subject = $"[Resent] {subject}";
                // The opening tags are stripped from the existing body so the notice sits inside
                // one body element; its closing tags are reused. The notice is HTML-encoded
                // because it contains an apostrophe ("recipients'"), which becomes &#39;.
                htmlContent = $"<html><body>" +
                              $"<div style=\"margin:0 0 16px 0;padding:10px 14px;border-left:4px solid #f0ad4e;background:#fff8e5;font-family:Arial,sans-serif;font-size:14px;color:#333;\">" +
                              $"<strong>Resent:</strong> {WebUtility.HtmlEncode(resendNotice)}" +
                              $"</div>{htmlContent.Replace("<html><body>", "")}";
                // The plain-text part gets the notice unencoded, placed before the original text.
                textContent = $"Resent: {resendNotice}\n\n{textContent}";
            }

            var sendSmtpEmailSender = new SendSmtpEmailSender(sender.Name, sender.Email);
            // Each address becomes its own To entry, and an empty recipient list is passed on
            // unchanged.
            var sendSmtpEmailTo = recipients.Select(email => new SendSmtpEmailTo(email)).ToList();
            var sendSmtpEmailBcc = bccRecipients.Select(email => new SendSmtpEmailBcc(email)).ToList();

            var attachments = new List<SendSmtpEmailAttachment>();
            // A null or empty PDF means no attachment, but the email is still sent.
            if (pdfBytes != null && pdfBytes.Length > 0)
            {
                attachments.Add(new SendSmtpEmailAttachment
                {
                    Name = $"{reportKey} Shift Report - {shiftInfo.CurrentProductionDate:yyyy-MM-dd} {shiftInfo.CurrentShift}-{shiftInfo.CurrentCrew}.pdf",
                    Content = pdfBytes
                });
            }

            // An empty Bcc list or attachment list is passed as null, so the request carries
            // neither.
            var body = new SendSmtpEmail(
                sender: sendSmtpEmailSender,
                to: sendSmtpEmailTo,
                bcc: sendSmtpEmailBcc.Count > 0 ? sendSmtpEmailBcc : null,
                htmlContent: htmlContent,
                textContent: textContent,
                subject: subject,
                attachment: attachments.Count > 0 ? attachments : null
            );

            // Any exception from the API call, including a rejected request, ends in the catch and
            // a false result. The logged channel name follows the same relayUrl test used for the
            // base path.
            var result = await apiInstance.SendTransacEmailAsync(body);
            logger.LogInformation("Email sent through {Channel} to {Recipients}. Message ID: {MessageId}",
                string.IsNullOrWhiteSpace(relayUrl) ? "Brevo" : "mail-relay",
                string.Join(", ", recipients), result.MessageId);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending email with PDF attachment for shift {ShiftId}", shiftInfo.PreviousShiftId);
            return false;
        }
    }

    /// <summary>
    /// Abbreviation (EST or EDT) for the zone at the given instant, for the resend notice's
    /// "first sent" line.
    /// </summary>
    private static string EasternAbbreviation(TimeZoneInfo zone, DateTime utc)
    {
        // SpecifyKind marks the value as UTC so the test uses that instant and does not read it as
        // an Eastern wall-clock time. For example, a January instant gives "EST" and a July
        // instant gives "EDT".
        return zone.IsDaylightSavingTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc)) ? "EDT" : "EST";
    }
}
