/*
 * Wraps stored-procedure calls made through ExecutionProcedureService to read mail settings, email
 * topic state, recipients and shift times, and to read and write a per-schema log of shift report
 * sends, then builds the report email with its PDF and sends it through the transactional email
 * SDK. Every database method sends an ExecuteRequest without a user and reads only the first
 * result table. Each one logs and swallows any exception, returning an empty, null or false result
 * instead. Topic names come from TopicNameFor, so GetTopicAsync and GetRecipientsAsync look up the
 * same topic for a schema. InsertEmailRecordAsync writes the "Success" or "Error" status that
 * IsEmailAlreadySentAsync and GetLastSentAtAsync later match.
 */
using System.Net;
using MESF.Core.API.Models;
using MESF.Core.API.Services;
using MESF.Mill.Models;
using Microsoft.Extensions.Logging;
using sib_api_v3_sdk.Api;
using sib_api_v3_sdk.Client;
using sib_api_v3_sdk.Model;

namespace ShiftReportEmailService.Helpers;

/// <summary>
/// Helper methods for managing shift report emails
/// </summary>
public static class ShiftReportEmailHelper
{
    /// <summary>
    /// Fetches mail settings from the database using UTL.GetSettings
    /// </summary>
    public static async Task<Dictionary<string, string>> GetSettingsAsync(
        ExecutionProcedureService executionService,
        ILogger logger)
    {
        // Keys compare case-insensitively, so callers can look up a setting in any casing; a
        // repeated SettingName overwrites the earlier row's value, so the last row wins.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // UTL.GetSettings takes no parameters; only its SettingName and Value columns are
            // read.
            var request = new ExecuteRequest
            {
                Method = "UTL.GetSettings",
                Parameters = new List<Parameter>()
            };

            // Task.Run puts the procedure call on the thread pool for the caller to await; every
            // database method here uses the same pattern.
            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row != null)
                    {
                        if (row.TryGetValue("SettingName", out var nameObj) && nameObj != null)
                        {
                            var name = nameObj.ToString()?.Trim();
                            // A missing Value column or a null value is stored as an empty string,
                            // so every stored value is non-null and trimmed.
                            var value = row.TryGetValue("Value", out var valueObj) ? valueObj?.ToString()?.Trim() : "";

                            settings[name!] = value ?? "";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Rows read before the exception stay in the dictionary, so a failure part way through
            // returns a partial set of settings rather than an empty one.
            logger.LogError(ex, "Error fetching settings");
        }

        return settings;
    }

    /// <summary>
    /// Computes the topic name for a mill schema: "M1" -> "M1_SHIFT_REPORT"
    /// </summary>
    public static string TopicNameFor(string schema) => $"{schema}_SHIFT_REPORT";

    /// <summary>
    /// Gets the topic row (Enabled, DelayTimeMinutes) for a given schema from
    /// SYSTEM.GetEmailTopics. Returns null if the topic doesn't exist yet.
    /// </summary>
    public static async Task<ShiftReportTopic?> GetTopicAsync(
        ExecutionProcedureService executionService,
        string schema,
        ILogger logger)
    {
        // For schema "M2" this looks for the topic "M2_SHIFT_REPORT".
        var topic = TopicNameFor(schema);

        try
        {
            // The topic is found by scanning the full list returned with IncludeSystem set, not by
            // asking the procedure for one name.
            var request = new ExecuteRequest
            {
                Method = "SYSTEM.GetEmailTopics",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "IncludeSystem", Value = true }
                }
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row == null) continue;

                    // The name is trimmed and compared case-insensitively, and the first matching
                    // row is used; later rows with the same name are ignored.
                    if (row.TryGetValue("EmailTopicName", out var nameObj) &&
                        string.Equals(nameObj?.ToString()?.Trim(), topic, StringComparison.OrdinalIgnoreCase))
                    {
                        // Enabled defaults to true when the column is missing, null or DBNull, so
                        // only an explicit false value disables the topic; a value
                        // Convert.ToBoolean cannot parse throws, and the catch makes the method
                        // return null.
                        var enabled = !row.TryGetValue("Enabled", out var enabledObj)
                                      || enabledObj is null
                                      || enabledObj == DBNull.Value
                                      || Convert.ToBoolean(enabledObj);

                        // A missing or null delay gives null rather than zero, leaving the caller
                        // to choose a default.
                        int? delay = row.TryGetValue("DelayTimeMinutes", out var delayObj) && delayObj is not null && delayObj != DBNull.Value
                            ? Convert.ToInt32(delayObj)
                            : null;

                        return new ShiftReportTopic(enabled, delay);
                    }
                }
            }

            // Reached when no row matched, either because the table was empty or because no name
            // equalled the topic.
            logger.LogWarning("Topic {Topic} not found in SYSTEM.GetEmailTopics", topic);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching topic {Topic}", topic);
        }

        // Null means either "not found" or "lookup failed"; only the log level tells the two
        // apart.
        return null;
    }

    /// <summary>
    /// Gets recipients for a mill schema's shift report topic: "M1" -> "M1_SHIFT_REPORT".
    /// </summary>
    public static async Task<(List<string> to, List<string> bcc)> GetRecipientsAsync(
        ExecutionProcedureService executionService,
        string schema,
        ILogger logger)
    {
        // TO and BCC come from two separate calls with their own error handling, so one can fail
        // to an empty list while the other still returns addresses.
        var topic = TopicNameFor(schema);
        var to = await GetAddressesByTopicAsync(executionService, topic, "TO", logger);
        var bcc = await GetAddressesByTopicAsync(executionService, topic, "BCC", logger);
        return (to, bcc);
    }

    private static async Task<List<string>> GetAddressesByTopicAsync(
        ExecutionProcedureService executionService,
        string topic,
        string recipientType,
        ILogger logger)
    {
        // The caller gets an empty list, never null, when there are no rows or the call fails.
        var addresses = new List<string>();

        try
        {
            var request = new ExecuteRequest
            {
                Method = "SYSTEM.GetEmailAddressesByTopic",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "EmailTopicName", Value = topic },
                    new Parameter { Name = "RecipientType", Value = recipientType }
                }
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row != null)
                    {
                        if (row.TryGetValue("Address", out var emailObj))
                        {
                            var email = emailObj?.ToString()?.Trim();
                            // Rows without an Address column, and null or blank addresses (blank
                            // ones become empty after Trim), are skipped; duplicates are kept as
                            // returned.
                            if (!string.IsNullOrEmpty(email))
                            {
                                addresses.Add(email);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching {RecipientType} recipients for topic {Topic}", recipientType, topic);
        }

        return addresses;
    }

    /// <summary>
    /// Gets the current shift for an asset, including the id of the previous shift
    /// </summary>
    public static async Task<ShiftInfo?> GetCurrentShiftAsync(
        ExecutionProcedureService executionService,
        int assetId,
        ILogger logger)
    {
        // MES.GetShiftByParameters is called with AssetId only, and its first row is taken as the
        // current shift.
        try
        {
            var request = new ExecuteRequest
            {
                Method = "MES.GetShiftByParameters",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "AssetId", Value = assetId }
                }
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
            {
                var row = response.Tables[0].Rows[0];

                // CurrentEnd is not read here, unlike GetShiftDataByShiftIdAsync; a DBNull
                // PreviousShiftId or CurrentStart makes Convert throw, and the catch turns that
                // into null.
                return new ShiftInfo
                {
                    PreviousShiftId = Convert.ToInt32(row["PreviousShiftId"]),
                    CurrentStart = Convert.ToDateTime(row["CurrentStart"]),
                    CurrentShift = row["CurrentShift"].ToString() ?? "",
                    CurrentCrew = row["CurrentCrew"].ToString() ?? ""
                };
            }

            logger.LogWarning("No current shift found for asset {AssetId}", assetId);
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching current shift for asset {AssetId}", assetId);
            return null;
        }
    }

    /// <summary>
    /// Gets the shift data for a specific ShiftId
    /// </summary>
    public static async Task<ShiftInfo?> GetShiftDataByShiftIdAsync(
        ExecutionProcedureService executionService,
        int shiftId,
        ILogger logger)
    {
        try
        {
            // Same procedure as GetCurrentShiftAsync but filtered by ShiftId, and this version
            // also reads CurrentEnd, which SendEmailWithAttachmentAsync uses to date the report.
            var request = new ExecuteRequest
            {
                Method = "MES.GetShiftByParameters",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "ShiftId", Value = shiftId }
                }
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
            {
                var row = response.Tables[0].Rows[0];

                // A DBNull in any of the three converted columns makes Convert throw, so a shift
                // without an end time yields null through the catch.
                return new ShiftInfo
                {
                    PreviousShiftId = Convert.ToInt32(row["PreviousShiftId"]),
                    CurrentStart = Convert.ToDateTime(row["CurrentStart"]),
                    CurrentEnd = Convert.ToDateTime(row["CurrentEnd"]),
                    CurrentShift = row["CurrentShift"].ToString() ?? "",
                    CurrentCrew = row["CurrentCrew"].ToString() ?? ""
                };
            }

            logger.LogWarning("No shift data found for ShiftId {ShiftId}", shiftId);
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching shift data for ShiftId {ShiftId}", shiftId);
            return null;
        }
    }

    /// <summary>
    /// Checks if there is already at least one successful send registered for a schema's shift report
    /// </summary>
    public static async Task<bool> IsEmailAlreadySentAsync(
        ExecutionProcedureService executionService,
        string schema,
        int shiftId,
        ILogger logger)
    {
        try
        {
            // The procedure name is built from the schema, so "M1" calls M1.GetShiftReportEmail;
            // each schema keeps its own send log.
            var request = new ExecuteRequest
            {
                Method = $"{schema}.GetShiftReportEmail",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "ShiftId", Value = shiftId }
                }
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            // Check if email was already sent successfully
            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row != null)
                    {
                        // One row whose Status is "Success" in any casing is enough; rows with
                        // "Error" or any other status are passed over.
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
            // A failed lookup reports false, the same answer as "not sent", so a caller that gates
            // on this will treat a database error as permission to send.
            return false;
        }
    }

    /// <summary>
    /// Inserts an email record into the database for a schema's shift report
    /// </summary>
    public static async Task InsertEmailRecordAsync(
        ExecutionProcedureService executionService,
        string schema,
        int shiftId,
        bool emailSent,
        List<string> recipients,
        ILogger logger)
    {
        try
        {
            // Status is written as "Success" or "Error", the strings the two read methods match;
            // all recipients go into one string joined with "; ", so two addresses become "first;
            // second".
            var request = new ExecuteRequest
            {
                Method = $"{schema}.InsertShiftReportEmail",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "ShiftId", Value = shiftId },
                    new Parameter { Name = "SentAt", Value = DateTime.UtcNow },
                    new Parameter { Name = "Recipients", Value = string.Join("; ", recipients) },
                    new Parameter { Name = "Status", Value = emailSent ? "Success" : "Error" }
                }
            };

            // The response is not inspected; only an exception counts as a failure.
            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so the caller cannot tell whether the record
            // was written.
            logger.LogError(ex, "Error inserting email record for shift {ShiftId}", shiftId);
        }
    }

    /// <summary>
    /// Reads the timestamp of the last successful send recorded in the send log for a
    /// schema's shift report, or null if no send has been recorded yet.
    /// </summary>
    public static async Task<DateTime?> GetLastSentAtAsync(
        ExecutionProcedureService executionService,
        string schema,
        int shiftId,
        ILogger logger)
    {
        try
        {
            // Reads the same send log as IsEmailAlreadySentAsync but keeps the greatest SentAt
            // among successful rows instead of stopping at the first.
            var request = new ExecuteRequest
            {
                Method = $"{schema}.GetShiftReportEmail",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "ShiftId", Value = shiftId }
                }
            };

            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            DateTime? latest = null;
            if (response.Tables.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row == null) continue;
                    // A row counts only if its Status is "Success" and its SentAt is already a
                    // boxed DateTime; a string or DBNull SentAt is skipped rather than parsed.
                    if (row.TryGetValue("Status", out var statusObj) && statusObj != null &&
                        statusObj.ToString()?.Equals("Success", StringComparison.OrdinalIgnoreCase) == true &&
                        row.TryGetValue("SentAt", out var sentAtObj) && sentAtObj is DateTime sentAt)
                    {
                        // Rows may arrive in any order, so each qualifying time is compared:
                        // successes at 08:00 and 10:00 give 10:00, and null remains if no row
                        // qualifies.
                        if (latest is null || sentAt > latest) latest = sentAt;
                    }
                }
            }
            return latest;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading the send log for shift {ShiftId}", shiftId);
            // A read failure also returns null, which looks the same as an empty log except in the
            // log output.
            return null;
        }
    }

    /// <summary>
    /// Sends shift report email with PDF attachment
    /// </summary>
    public static async Task<bool> SendEmailWithAttachmentAsync(
        byte[] pdfBytes,
        ShiftInfo shiftInfo,
        string millKey,
        ILogger logger,
        string apiKey,
        EmailContact sender,
        List<string> recipients,
        List<string> bccRecipients,
        string? relayUrl = null,
        bool resend = false,
        DateTime? firstSentAtUtc = null)
    {
        try
        {
            // A fresh configuration is built for each send, with the key stored under the
            // "api-key" name the SDK uses for authentication.
            Configuration config = new Configuration
            {
                ApiKey = new Dictionary<string, string> { { "api-key", apiKey } }
            };

            // When a mail-relay URL is configured, point the SDK at it.
            if (!string.IsNullOrWhiteSpace(relayUrl))
                config.BasePath = relayUrl.TrimEnd('/');

            // The client is built from this per-call configuration, so the key and any relay base
            // path apply to this send only; with no relay URL the SDK keeps its default base path.
            TransactionalEmailsApi apiInstance = new TransactionalEmailsApi(config);

            // Shift times are treated as UTC and shown in US Eastern time; if this time zone id
            // cannot be found, the exception makes the method return false.
            var easternZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            var shiftStartEastern = TimeZoneInfo.ConvertTimeFromUtc(shiftInfo.CurrentStart, easternZone);
            // Both ends are converted before comparing, so the midnight rule uses Eastern dates:
            // 19:00 to 07:00 Eastern takes the second day, while 07:00 to 19:00 keeps its one day.
            var shiftEndEastern = TimeZoneInfo.ConvertTimeFromUtc(shiftInfo.CurrentEnd, easternZone);

            // A shift that crosses midnight is dated by the day it ends.
            var displayDate = shiftStartEastern.Date == shiftEndEastern.Date
                ? shiftStartEastern
                : shiftEndEastern;

            // Email copy and attachment name use the mill's display name instead of the "M1"/"M2" key.
            var millName = millKey == "M1" ? "Mill #1" : "Mill #2";

            // A resent report gets a subject prefix and a notice explaining why a second copy was sent.
            var (subjectPrefix, notice) = resend
                ? ($"[Resent] ", $"This report was first sent {(firstSentAtUtc is null ? "" : $"on {TimeZoneInfo.ConvertTimeFromUtc(firstSentAtUtc.Value, easternZone):MMM d, yyyy h:mm tt} {EasternAbbreviation(easternZone, firstSentAtUtc.Value)} ")}but some recipients' mail servers rejected it. We are sending it again. If you already received it, you can ignore this copy.")
                : ("", "");

            // Only the exact key "M1" gives "Mill #1", and any other key gives "Mill #2"; only the
            // shift code "N" reads as Night, and any other code as Day. A resend on M2 reads
            // "[Resent] Mill #2 Shift report - <date> - Day - Crew A".
            string subject = $"{subjectPrefix}{millName} Shift report - {displayDate:MM/dd/yyyy} - {(shiftInfo.CurrentShift == "N" ? "Night" : "Day")} - Crew {shiftInfo.CurrentCrew}";

            // On a resend this body is rebuilt by removing its literal "<html><body>" opening, so
            // that text must stay exactly as written here or the result will hold two opening
            // pairs.
            string htmlContent = $@"<html><body><p>Mill Shift Report - {displayDate:dddd, MMMM d} - {(shiftInfo.CurrentShift == "N" ? "Night" : "Day")} - Crew {shiftInfo.CurrentCrew} generated automatically.</p></body></html>";

            // The plain-text body keeps the raw shift code and crew, such as "N-B", with an
            // ISO-style date.
            string textContent = $"Mill Shift Report - {displayDate:yyyy-MM-dd} {shiftInfo.CurrentShift}-{shiftInfo.CurrentCrew} generated automatically.";

            // The notice gives the first send time in Eastern time with EST or EDT. When
            // firstSentAtUtc is null that clause is dropped and the sentence reads "first sent but
            // some recipients' mail servers rejected it". In HTML the notice is encoded and placed
            // in a styled box ahead of the original body text.
            if (resend)
            {
                // A visible notice at the top of the body.
                htmlContent = $@"<html><body><div style=""margin:0 0 16px 0;padding:10px 14px;border-left:4px solid #f0ad4e;background:#fff8e5;font-family:Arial,sans-serif;font-size:14px;color:#333;""><strong>Resent:</strong> {WebUtility.HtmlEncode(notice)}</div>{htmlContent.Replace("<html><body>", "")}";
                // The text body gets the same notice as its first paragraph, followed by a blank
                // line.
                textContent = $"Resent: {notice}\n\n{textContent}";
            }

            // Formatear destinatarios
            var emailSender = new SendSmtpEmailSender(sender.Name, sender.Email);

            // An empty recipients list still yields an empty TO list, which is passed on as is,
            // while an empty BCC list and an empty attachment list are sent as null.
            var toList = recipients.Select(email => new SendSmtpEmailTo(email)).ToList();
            var bccList = bccRecipients.Select(email => new SendSmtpEmailBcc(email)).ToList();

            // Crear attachments
            var attachments = new List<SendSmtpEmailAttachment>();
            // A null or empty PDF sends the mail without an attachment rather than failing;
            // otherwise the file is named like "Mill #1 Shift Report - yyyy-MM-dd N-B.pdf" from
            // the display date, shift code and crew.
            if (pdfBytes is { Length: > 0 })
            {
                // The file name keys off the shift date and crew.
                attachments.Add(new SendSmtpEmailAttachment
                {
                    Name = $"{millName} Shift Report - {displayDate:yyyy-MM-dd} {shiftInfo.CurrentShift}-{shiftInfo.CurrentCrew}.pdf",
                    Content = pdfBytes
                });
            }

            var sendSmtpEmail = new SendSmtpEmail(
                sender: emailSender,
                to: toList,
                htmlContent: htmlContent,
                textContent: textContent,
                subject: subject,
                attachment: attachments.Count > 0 ? attachments : null,
                bcc: bccList.Count > 0 ? bccList : null
            );

            // Success is judged only by this call returning without an exception; the returned
            // message id is logged but not checked.
            var response = await apiInstance.SendTransacEmailAsync(sendSmtpEmail);

            // The channel label in the log depends only on whether a relay URL was given.
            logger.LogInformation("Email sent through {Channel} to {Recipients}. Message ID: {MessageId}",
                string.IsNullOrWhiteSpace(relayUrl) ? "Brevo" : "mail-relay",
                string.Join(", ", recipients), response.MessageId);

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending email with PDF attachment for shift {ShiftId}", shiftInfo.PreviousShiftId);
            return false;
        }
    }

    // "EST" or "EDT" depending on whether daylight saving is in effect at the given instant.
    private static string EasternAbbreviation(TimeZoneInfo zone, DateTime utc)
        => zone.IsDaylightSavingTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc)) ? "EDT" : "EST";
}
