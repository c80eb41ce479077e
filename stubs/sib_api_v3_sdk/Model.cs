// Stand-in for Brevo's SDK models of a transactional e-mail, serialized as the API's JSON body.
namespace sib_api_v3_sdk.Model;

public class SendSmtpEmail
{
    /// <summary>
    /// The SDK's constructor takes further optional fields, such as reply-to, cc, template id and
    /// headers; this stub keeps only these seven.
    /// </summary>
    public SendSmtpEmail(
        SendSmtpEmailSender? sender = null,
        List<SendSmtpEmailTo>? to = null,
        List<SendSmtpEmailBcc>? bcc = null,
        string? htmlContent = null,
        string? textContent = null,
        string? subject = null,
        List<SendSmtpEmailAttachment>? attachment = null)
    {
        Sender = sender;
        To = to;
        Bcc = bcc;
        HtmlContent = htmlContent;
        TextContent = textContent;
        Subject = subject;
        Attachment = attachment;
    }

    public SendSmtpEmailSender? Sender { get; set; }
    public List<SendSmtpEmailTo>? To { get; set; }
    public List<SendSmtpEmailBcc>? Bcc { get; set; }
    public string? HtmlContent { get; set; }
    public string? TextContent { get; set; }
    public string? Subject { get; set; }
    public List<SendSmtpEmailAttachment>? Attachment { get; set; }
}

public class SendSmtpEmailSender(string? name, string? email)
{
    public string? Name { get; set; } = name;
    public string? Email { get; set; } = email;
}

public class SendSmtpEmailTo(string email)
{
    public string Email { get; set; } = email;
}

public class SendSmtpEmailBcc(string email)
{
    public string Email { get; set; } = email;
}

/// <summary>
/// Content is sent base64-encoded.
/// </summary>
public class SendSmtpEmailAttachment
{
    public string? Name { get; set; }
    public byte[]? Content { get; set; }
}

public class CreateSmtpEmail
{
    public string? MessageId { get; set; }
}
