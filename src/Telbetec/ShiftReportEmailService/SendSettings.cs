namespace Telbetec.ShiftReportEmailService;

/// <summary>
/// How emails leave the host, from config: with RelayUrl set, everything goes through the
/// mail relay (ApiKey is RelayApiKey); otherwise the Brevo API is called directly with ApiKey.
/// </summary>
public sealed record SendSettings(string RelayUrl, string ApiKey)
{
    /// <summary>
    /// A RelayUrl that is empty or only whitespace counts as unset.
    /// </summary>
    public bool UseRelay => !string.IsNullOrWhiteSpace(RelayUrl);

    /// <summary>
    /// This appears only in missing-configuration log messages.
    /// </summary>
    public string KeySetting => UseRelay ? "BrevoSettings:RelayApiKey" : "BrevoSettings:ApiKey";
    public string Channel => UseRelay ? $"mail-relay {RelayUrl}" : "Brevo API";

    public static SendSettings From(IConfiguration configuration)
    {
        string? relayUrl = configuration["ShiftReportService:BrevoSettings:RelayUrl"];
        bool useRelay = !string.IsNullOrWhiteSpace(relayUrl);

        // A blank relay URL becomes null so that UseRelay agrees with this choice. The key may be
        // null when unset, and callers check for that.
        return new SendSettings(
            useRelay ? relayUrl : null,
            useRelay
                ? configuration["ShiftReportService:BrevoSettings:RelayApiKey"]
                : configuration["ShiftReportService:BrevoSettings:ApiKey"]);
    }
}
