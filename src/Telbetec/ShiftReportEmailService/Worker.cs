/*
 * Runs a background polling loop that emails the PDF report of the most recently ended shift once
 * per shift. Each cycle re-reads the configuration, opens a fresh DI scope for
 * ExecutionProcedureService, loads the database settings, and then handles the report. The report
 * path checks the enabled flag, fetches the recipients, finds the shift before the running one,
 * skips it if it was already sent or ended less than the delay ago, then downloads the PDF, sends
 * it and records the outcome. DownloadPdfAsync is shared with ResendCommand.
 */
using Telbetec.ShiftReportEmailService.Helpers;
using MESF.Core.API.Services;
using Telbetec.ShiftReportEmailService.Models;

namespace Telbetec.ShiftReportEmailService;

public class Worker : BackgroundService
{
    /// <summary>
    /// A request that runs past three minutes throws, and the caller's catch logs it.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    private readonly ILogger<Worker> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Holds the last channel that was logged, so the channel line appears at startup and then only
    /// when the relay setting changes.
    /// </summary>
    private string? _loggedChannel;

    public Worker(
        ILogger<Worker> logger,
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read only once, so a change to PeriodTimeInMinutes needs a restart. A non-numeric value
        // throws FormatException here, outside the loop's try.
        int periodMinutes = Convert.ToInt32(_configuration["ShiftReportService:PeriodTimeInMinutes"] ?? "5");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Reset to the fallback on every cycle, so a failure before the settings load still
            // waits the configured period.
            int pollMinutes = periodMinutes;
            try
            {
                string? webBaseUrl = _configuration["ShiftReportService:WebBaseUrl"];
                var sendSettings = SendSettings.From(_configuration);
                var emailFrom = _configuration.GetSection("ShiftReportService:EmailFrom").Get<EmailContact>();

                // Unlike the resend command, the API key is required here on every cycle.
                if (string.IsNullOrEmpty(webBaseUrl) ||
                    string.IsNullOrEmpty(sendSettings.ApiKey) ||
                    emailFrom == null)
                {
                    _logger.LogError("Missing required configuration (WebBaseUrl / {KeySetting} / EmailFrom).", sendSettings.KeySetting);
                    // This waits the configured period rather than the database poll value,
                    // because the settings have not been loaded yet at this point.
                    await Task.Delay(TimeSpan.FromMinutes(periodMinutes), stoppingToken);
                    continue;
                }

                if (sendSettings.Channel != _loggedChannel)
                {
                    _loggedChannel = sendSettings.Channel;
                    _logger.LogInformation("Sending shift reports through {Channel}", sendSettings.Channel);
                }

                using (var scope = _scopeFactory.CreateScope())
                {
                    var executionService = scope.ServiceProvider.GetRequiredService<ExecutionProcedureService>();

                    var settings = await ShiftReportEmailHelper.GetSettingsAsync(executionService, _logger);
                    // The database value overrides the poll interval only when it is a positive
                    // integer; "0" or "x" falls back to periodMinutes.
                    pollMinutes = settings.TryGetValue("SHIFT_REPORT_EMAIL_POLL_MINUTES", out var poll) && int.TryParse(poll, out var pollValue) && pollValue > 0
                        ? pollValue
                        : periodMinutes;
                    // The delay defaults to 60 when the setting is missing or non-numeric. Zero is
                    // accepted and means send as soon as the shift has ended.
                    int delayMinutes = settings.TryGetValue("SHIFT_REPORT_EMAIL_DELAY_MINUTES", out var delay) && int.TryParse(delay, out var delayValue) ? delayValue : 60;

                    await ProcessReportAsync(ReportConfig.Telbetec, executionService, settings, delayMinutes, webBaseUrl, sendSettings, emailFrom);
                }

                // Cancellation during this wait throws OperationCanceledException, which the catch
                // below turns into a break.
                await Task.Delay(TimeSpan.FromMinutes(pollMinutes), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in worker service main loop");
                // This wait runs inside a catch block, so a cancellation here propagates out of
                // ExecuteAsync instead of reaching the break.
                await Task.Delay(TimeSpan.FromMinutes(pollMinutes), stoppingToken);
            }
        }
    }

    private async Task ProcessReportAsync(
        ReportConfig report,
        ExecutionProcedureService executionService,
        Dictionary<string, string> settings,
        int delayMinutes,
        string webBaseUrl,
        SendSettings sendSettings,
        EmailContact emailFrom)
    {
        try
        {
            // Only the exact string "1" enables the report; "true" or " 1" leaves it off.
            if (!settings.TryGetValue(report.EnabledSetting, out var enabled) || enabled != "1")
            {
                _logger.LogDebug("{Report} shift report email disabled.", report.Key);
                return;
            }

            var (recipients, bccRecipients) = await ShiftReportEmailHelper.GetRecipientsAsync(executionService, report.Schema, _logger);
            // Processing continues when either list has addresses, so a BCC-only send is possible.
            if (recipients.Count == 0 && bccRecipients.Count == 0)
            {
                _logger.LogDebug("{Report} has no recipients configured.", report.Key);
                return;
            }

            var currentShift = await ShiftReportEmailHelper.GetCurrentShiftAsync(executionService, _logger);
            if (currentShift == null)
            {
                return;
            }

            // The report targets the shift before the running one, using the previous id from the
            // current-shift lookup.
            int previousShiftId = currentShift.PreviousShiftId;
            var previousShift = await ShiftReportEmailHelper.GetShiftDataByShiftIdAsync(executionService, previousShiftId, _logger);
            if (previousShift == null)
            {
                return;
            }

            bool isAlreadySent = await ShiftReportEmailHelper.IsEmailAlreadySentAsync(executionService, report.Schema, previousShiftId, _logger);

            if (isAlreadySent)
            {
                _logger.LogDebug("{Report} shift {ShiftId} already sent.", report.Key, previousShiftId);
                return;
            }

            // For example, with an end of 06:00, a current time of 06:45 and a 60-minute delay, 45
            // < 60, so the report waits for a later cycle.
            double minutesSinceEnd = (DateTime.UtcNow - previousShift.CurrentEnd).TotalMinutes;

            if (minutesSinceEnd < delayMinutes)
            {
                _logger.LogDebug("{Report} shift {ShiftId} ended {Mins:F0} min ago; waiting for {Delay} min delay.", report.Key, previousShiftId, minutesSinceEnd, delayMinutes);
                return;
            }

            _logger.LogInformation("{Report} generating + emailing report for shift {ShiftId}.", report.Key, previousShiftId);

            byte[] attachment = await DownloadPdfAsync(webBaseUrl, report.PdfApiPath, previousShiftId);
            // false marks a normal send, not a resend.
            bool sent = await ShiftReportEmailHelper.SendEmailWithAttachmentAsync(attachment, previousShift, report.Key, _logger, sendSettings.ApiKey, emailFrom, recipients, bccRecipients, sendSettings.RelayUrl, false);
            // The record is written with the sent flag whether or not sending succeeded. If the
            // download throws, no record is written, and the shift is tried again on the next
            // cycle.
            await ShiftReportEmailHelper.InsertEmailRecordAsync(executionService, report.Schema, previousShiftId, sent, recipients, _logger);
        }
        catch (Exception ex)
        {
            // Errors are logged here and go no further, so the main loop still waits its normal
            // poll interval.
            _logger.LogError(ex, "Error processing {Report} shift report", report.Key);
        }
    }

    internal static async Task<byte[]> DownloadPdfAsync(string webBaseUrl, string pdfApiPath, int shiftId)
    {
        // Trailing slashes on the base are trimmed so that the path's leading slash is not
        // doubled. The id is appended with no separator, so the path must end with "/".
        string url = $"{webBaseUrl.TrimEnd('/')}{pdfApiPath}{shiftId}";

        // The POST carries no body; the response is disposed once its bytes have been read.
        using var response = await HttpClient.PostAsync(url, null);
        // A non-success status throws HttpRequestException, so callers never receive an error body
        // in place of the PDF.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsByteArrayAsync();
    }
}
