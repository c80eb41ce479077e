// Stand-in for Brevo's SDK transactional e-mail API: POSTs the message to {BasePath}/smtp/email.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using sib_api_v3_sdk.Client;
using sib_api_v3_sdk.Model;

namespace sib_api_v3_sdk.Api;

public class TransactionalEmailsApi(Configuration configuration)
{
    private static readonly HttpClient HttpClient = new();

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// A status other than 2xx throws HttpRequestException with the answer's body.
    /// </summary>
    public async Task<CreateSmtpEmail> SendTransacEmailAsync(SendSmtpEmail sendSmtpEmail)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{configuration.BasePath}/smtp/email")
        {
            Content = JsonContent.Create(sendSmtpEmail, options: Json)
        };
        foreach (var (header, value) in configuration.ApiKey)
        {
            request.Headers.Add(header, value);
        }

        using var response = await HttpClient.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The SDK reports a failed call by throwing its own ApiException with the status code
            // and body; this stub throws HttpRequestException instead.
            throw new HttpRequestException($"Error calling SendTransacEmail: {(int)response.StatusCode} {body}", null, response.StatusCode);
        }

        return JsonSerializer.Deserialize<CreateSmtpEmail>(body, Json) ?? new CreateSmtpEmail();
    }
}
