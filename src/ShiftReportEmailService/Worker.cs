/*
 * A long-running background worker that, on a repeating poll, checks every configured mill and
 * emails a PDF report for the shift that just ended. Each cycle re-reads the service configuration
 * and loads shared settings from the database in one query. It then walks the mills one after
 * another. For each mill it checks that the topic is enabled and has recipients, resolves the
 * asset and the previous shift, and skips shifts already marked as sent or still inside their
 * delay. Otherwise it downloads the PDF over HTTP, emails it and inserts an email record. Every
 * mill pass ends with one structured summary log line, and a failure in one mill does not stop the
 * others.
 */
using MESF.Core.API.Services;
using MESF.Mill.Models;
using Microsoft.Extensions.Configuration;
using ShiftReportEmailService.Helpers;

namespace ShiftReportEmailService
{
    /// <summary>
    /// The host calls ExecuteAsync once, and the loop inside it keeps running until the stopping
    /// token is cancelled.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IConfiguration _configuration;

#pragma warning disable SYSLIB0014 // Type or member is obsolete
        /// <summary>
        /// One static client is reused for every PDF download. A request that runs past three
        /// minutes throws, and ProcessMillAsync's catch records that as
        /// UnexpectedProcessingException.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
#pragma warning restore SYSLIB0014 // Type or member is obsolete
        /// <summary>
        /// Holds the last channel that was logged, so the channel message is written again only
        /// when the configured channel changes. It starts null, so the first non-null channel is
        /// logged once.
        /// </summary>
        private string? _loggedChannel;
        /// <summary>
        /// LogProcessingSummary fills these placeholders by position, so its argument order must
        /// stay Outcome, Mill, ShiftId, ShiftDate, Shift, Crew, Reason.
        /// </summary>
        private const string ProcessingSummaryTemplate =
            "Shift report {Outcome} for {Mill} shift {ShiftId}; date {ShiftDate:yyyy-MM-dd}; shift {Shift}; crew {Crew}; reason {Reason}";
        private const string OutcomeSent = "Sent";
        private const string OutcomeSkipped = "Skipped";
        private const string OutcomeFailed = "Failed";
        private const string ReasonDisabled = "Disabled";
        private const string ReasonNoRecipients = "NoRecipients";
        private const string ReasonInvalidAssetId = "InvalidAssetId";
        private const string ReasonCurrentShiftUnavailable = "CurrentShiftUnavailable";
        private const string ReasonPreviousShiftUnavailable = "PreviousShiftUnavailable";
        private const string ReasonAlreadySent = "AlreadySent";
        private const string ReasonWaitingDelay = "WaitingDelay";
        private const string ReasonSendFailed = "SendFailed";
        private const string ReasonUnexpectedProcessingException = "UnexpectedProcessingException";

        public Worker(ILogger<Worker> logger, IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;
            _configuration = configuration;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Read once at startup, with 5 used when the key is absent. It serves as the fallback
            // poll interval for every later cycle.
            int periodMinutes = Convert.ToInt32(_configuration["ShiftReportService:PeriodTimeInMinutes"] ?? "5");
            while (!stoppingToken.IsCancellationRequested)
            {
                // Effective poll interval, refreshed each cycle from DB settings (and reset to the
                // service configuration default on any iteration where the DB load fails).
                int pollMinutes = periodMinutes;
                try
                {
                    string? webBaseUrl = _configuration["ShiftReportService:WebBaseUrl"];
                    SendSettings sendSettings = SendSettings.From(_configuration);
                    EmailContact? emailFrom = _configuration.GetSection("ShiftReportService:EmailFrom").Get<EmailContact>();

                    // These values are read again at the start of each cycle. When any is missing,
                    // no mill is processed and the worker waits the base period before checking
                    // again.
                    if (string.IsNullOrEmpty(webBaseUrl)
                        || string.IsNullOrEmpty(sendSettings.ApiKey)
                        || emailFrom == null)
                    {
                        _logger.LogError("Missing required configuration (WebBaseUrl / {KeySetting} / EmailFrom).", sendSettings.KeySetting);
                        // The database poll setting has not been loaded yet at this point, so the
                        // startup period is used.
                        await Task.Delay(TimeSpan.FromMinutes(periodMinutes), stoppingToken);
                        continue;
                    }

                    if (sendSettings.Channel != _loggedChannel)
                    {
                        _loggedChannel = sendSettings.Channel;
                        _logger.LogInformation("Sending shift reports through {Channel}", sendSettings.Channel);
                    }

                    // A new scope is created each cycle, so the scoped execution service lives
                    // only for this one pass over all mills.
                    using (var scope = _scopeFactory.CreateScope())
                    {
                        ExecutionProcedureService executionService = scope.ServiceProvider.GetRequiredService<ExecutionProcedureService>();

                        // Shared settings (SHIFT_REPORT_EMAIL_POLL_MINUTES + default BCC) — one query.
                        var settings = await ShiftReportEmailHelper.GetSettingsAsync(executionService, _logger);
                        // A value of "15" gives 15 minutes. Values such as "0", "-3", "abc", or a
                        // missing key fall back to periodMinutes.
                        pollMinutes = settings.TryGetValue("SHIFT_REPORT_EMAIL_POLL_MINUTES", out var pollRaw)
                            && int.TryParse(pollRaw, out var pollParsed) && pollParsed > 0
                            ? pollParsed
                            : periodMinutes;

                        // Mills run one after another and share the same settings dictionary.
                        // ProcessMillAsync catches its own exceptions, so one failing mill does
                        // not skip the rest.
                        foreach (var mill in MillConfig.All)
                        {
                            await ProcessMillAsync(mill, executionService, settings, webBaseUrl, sendSettings, emailFrom);
                        }
                    }

                    await Task.Delay(TimeSpan.FromMinutes(pollMinutes), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled Task.Delay inside the try lands here and ends the loop quietly.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in worker service main loop");
                    // This delay sits outside the try, so a cancellation during it ends
                    // ExecuteAsync with an exception instead of through the break.
                    await Task.Delay(TimeSpan.FromMinutes(pollMinutes), stoppingToken);
                }
            }
        }

        private async Task ProcessMillAsync(
            MillConfig mill,
            ExecutionProcedureService executionService,
            Dictionary<string, string> settings,
            string webBaseUrl,
            SendSettings sendSettings,
            EmailContact emailFrom)
        {
            // These start as null and are filled in as each step succeeds. The catch summary then
            // reports whatever shift details were resolved before the failure.
            int? shiftId = null;
            DateTime? shiftDate = null;
            string? shift = null;
            string? crew = null;

            try
            {
                var topic = await ShiftReportEmailHelper.GetTopicAsync(executionService, mill.Schema, _logger);
                if (topic == null || !topic.Enabled)
                {
                    LogProcessingSummary(LogLevel.Debug, OutcomeSkipped, ReasonDisabled, mill.Key, shiftId);
                    return; // Shift report email is disabled for this mill.
                }

                var (recipients, bccRecipients) = await ShiftReportEmailHelper.GetRecipientsAsync(executionService, mill.Schema, _logger);
                // The pass is skipped only when both lists are empty, so a mill with only BCC
                // recipients still sends. The default BCC is added after this check, so it alone
                // never causes a send.
                if ((recipients.Count == 0) && (bccRecipients.Count == 0))
                {
                    LogProcessingSummary(LogLevel.Debug, OutcomeSkipped, ReasonNoRecipients, mill.Key, shiftId);
                    return; // No one to send to yet.
                }

                // Add the default BCC (ENQUEUE_MAIL_BCC_DEFAULT) unless it is already a recipient.
                AddDefaultBcc(settings, recipients, bccRecipients);

                // Each mill's asset id comes from its own key in the shared settings and must
                // parse as an integer.
                if (!settings.TryGetValue(mill.AssetSetting, out var assetIdRaw) || !int.TryParse(assetIdRaw, out var assetId))
                {
                    _logger.LogWarning("{Mill} AssetId setting '{Setting}' missing or invalid.", mill.Key, mill.AssetSetting);
                    LogProcessingSummary(LogLevel.Warning, OutcomeFailed, ReasonInvalidAssetId, mill.Key, shiftId);
                    return;
                }

                var currentShift = await ShiftReportEmailHelper.GetCurrentShiftAsync(executionService, assetId, _logger);
                if (currentShift == null)
                {
                    LogProcessingSummary(LogLevel.Warning, OutcomeFailed, ReasonCurrentShiftUnavailable, mill.Key, shiftId);
                    return;
                }

                // The shift to report is the one that just ended (previous shift).
                shiftId = currentShift.PreviousShiftId;
                var previousShift = await ShiftReportEmailHelper.GetShiftDataByShiftIdAsync(executionService, shiftId.Value, _logger);
                if (previousShift == null)
                {
                    LogProcessingSummary(LogLevel.Warning, OutcomeFailed, ReasonPreviousShiftUnavailable, mill.Key, shiftId);
                    return;
                }

                // Shift date = Eastern-time date of the shift end (equal to the start date unless the shift crosses midnight).
                TimeZoneInfo easternTz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                DateTime eastStart = TimeZoneInfo.ConvertTimeFromUtc(previousShift.CurrentStart, easternTz);
                DateTime eastEnd = TimeZoneInfo.ConvertTimeFromUtc(previousShift.CurrentEnd, easternTz);
                // A 07:00–19:00 shift gets its own day as the date. A shift running from 19:00 to
                // 07:00 the next morning gets the later day.
                shiftDate = (eastStart.Date == eastEnd.Date ? eastStart : eastEnd).Date;
                shift = previousShift.CurrentShift;
                crew = previousShift.CurrentCrew;

                // This check runs before the delay check and the download, so a shift that is
                // already recorded costs no HTTP call.
                if (await ShiftReportEmailHelper.IsEmailAlreadySentAsync(executionService, mill.Schema, shiftId.Value, _logger))
                {
                    LogProcessingSummary(LogLevel.Debug, OutcomeSkipped, ReasonAlreadySent, mill.Key, shiftId, shiftDate: shiftDate, shift: shift, crew: crew);
                    return;
                }

                int delayMinutes = topic.DelayMinutes ?? 0;
                // With a 30-minute delay and a shift that ended 12 minutes ago, the pass is
                // skipped. The next poll checks the timing again. A missing delay means send
                // immediately.
                double minutesSinceShiftEnd = (DateTime.UtcNow - previousShift.CurrentEnd).TotalMinutes;
                if (minutesSinceShiftEnd < delayMinutes)
                {
                    _logger.LogDebug("{Mill} shift {ShiftId} ended {Mins:F0} min ago; waiting for {Delay} min delay.",
                        mill.Key, shiftId, minutesSinceShiftEnd, delayMinutes);
                    LogProcessingSummary(LogLevel.Debug, OutcomeSkipped, ReasonWaitingDelay, mill.Key, shiftId, shiftDate: shiftDate, shift: shift, crew: crew);
                    return;
                }

                _logger.LogInformation("{Mill} generating + emailing report for shift {ShiftId}.", mill.Key, shiftId);
                // A failed download throws to the catch below before anything is recorded for this
                // shift on this pass.
                byte[] pdfBytes = await DownloadPdfAsync(webBaseUrl, mill.PdfApiPath, shiftId.Value);

                bool emailSent = await ShiftReportEmailHelper.SendEmailWithAttachmentAsync(
                    pdfBytes, previousShift, mill.Key, _logger, sendSettings.ApiKey, emailFrom,
                    recipients, bccRecipients, sendSettings.RelayUrl);

                // The record is written whether or not the send succeeded, with emailSent stored
                // alongside it.
                await ShiftReportEmailHelper.InsertEmailRecordAsync(executionService, mill.Schema, shiftId.Value, emailSent, recipients, _logger);

                // A successful send passes a null reason, so the summary line shows an empty
                // reason.
                LogProcessingSummary(emailSent ? LogLevel.Information : LogLevel.Warning,
                    emailSent ? OutcomeSent : OutcomeFailed,
                    emailSent ? null : ReasonSendFailed,
                    mill.Key,
                    shiftId,
                    shiftDate: shiftDate,
                    shift: shift,
                    crew: crew);
            }
            catch (Exception ex)
            {
                LogProcessingSummary(LogLevel.Error, OutcomeFailed, ReasonUnexpectedProcessingException, mill.Key, shiftId, exception: ex, shiftDate: shiftDate, shift: shift, crew: crew);
            }
        }

        /// <summary>
        /// Early exits pass no shift details, so those placeholders are logged as null. The
        /// exception is attached to the log entry itself and not to the message text.
        /// </summary>
        private void LogProcessingSummary(
            LogLevel level,
            string outcome,
            string? reason,
            string mill,
            int? shiftId,
            Exception? exception = null,
            DateTime? shiftDate = null,
            string? shift = null,
            string? crew = null)
        {
            _logger.Log(
                level,
                exception,
                ProcessingSummaryTemplate,
                outcome,
                mill,
                shiftId,
                shiftDate,
                shift,
                crew,
                reason);
        }

        /// <summary>
        /// Adds the default blind-copy address (ENQUEUE_MAIL_BCC_DEFAULT) to the BCC list,
        /// unless it is already among the recipients or the BCC recipients. Case-insensitive dedupe.
        /// </summary>
        internal static void AddDefaultBcc(Dictionary<string, string> settings, List<string> recipients, List<string> bccRecipients)
        {
            // When the setting is missing or only whitespace, nothing is added.
            if (!settings.TryGetValue("ENQUEUE_MAIL_BCC_DEFAULT", out var defaultBcc)
                || string.IsNullOrWhiteSpace(defaultBcc))
            {
                return;
            }

            // The address is trimmed before it is compared and added. The comparison ignores case,
            // so a copy in either list that differs only in case still blocks the add. Entries
            // already in the lists are not trimmed.
            string addr = defaultBcc.Trim();
            if (recipients.Contains(addr, StringComparer.OrdinalIgnoreCase)
                || bccRecipients.Contains(addr, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            bccRecipients.Add(addr);
        }

        internal static async Task<byte[]> DownloadPdfAsync(string webBaseUrl, string pdfApiPath, int shiftId)
        {
            // The pieces are joined with nothing in between, so pdfApiPath must supply the leading
            // slash and everything before the id. Trailing slashes on the base are removed so they
            // are not doubled.
            string requestUri = $"{webBaseUrl.TrimEnd('/')}{pdfApiPath}{shiftId}";
            // The PDF is requested with a POST that has no body.
            using var response = await HttpClient.PostAsync(requestUri, null);
            // A status outside 2xx throws here, so callers never receive an error page as PDF
            // bytes.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }
    }



}
