namespace Telbetec.ShiftReportEmailService.Models;

/// <summary>
/// Per-report values that differ between shift reports: key, schema, enabled flag,
/// web page and PDF endpoint.
/// </summary>
public class ReportConfig
{
    public required string Key { get; init; }                 // report id
    public required string Schema { get; init; }               // per-report tables/procedures
    public required string EnabledSetting { get; init; }       // setting that enables the report email
    public required string PageRoute { get; init; }            // web page showing the report
    /// <summary>
    /// The id is appended directly and only the base URL's trailing slash is trimmed, so this path
    /// needs both its leading and trailing '/'.
    /// </summary>
    public required string PdfApiPath { get; init; }           // PDF endpoint (shift id appended)

    /// <summary>
    /// This is the only report the worker and resend use. Key appears in log lines and in preview
    /// file names.
    /// </summary>
    public static readonly ReportConfig Telbetec = new()
    {
        Key = "MELTSHOP",
        Schema = "TELBETEC",
        EnabledSetting = "TELBETEC_SHIFT_REPORT_EMAIL_ENABLED",
        PageRoute = "/shift-report",
        PdfApiPath = "/api/shift-reports/pdf/",
    };
}
