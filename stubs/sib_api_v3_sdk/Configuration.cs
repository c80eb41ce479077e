// Stand-in for Brevo's SDK client configuration: the API key map and the base path.
namespace sib_api_v3_sdk.Client;

public class Configuration
{
    /// <summary>
    /// Header name -> value; the "api-key" entry is sent with each call.
    /// </summary>
    public Dictionary<string, string> ApiKey { get; set; } = [];

    public string BasePath { get; set; } = "https://api.brevo.com/v3";
}
