// Stand-in server for the MES web app's shift report PDF endpoint and for the mail relay (Brevo's
// transactional e-mail API). Start it with --urls http://127.0.0.1:PORT --RelayApiKey=KEY --Outbox=DIR.
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string relayApiKey = app.Configuration["RelayApiKey"] ?? throw new InvalidOperationException("RelayApiKey is not set.");
string outbox = Path.GetFullPath(app.Configuration["Outbox"] ?? "outbox");
Directory.CreateDirectory(outbox);

// The web app renders the report; this answers a one-page PDF that names the shift.
app.MapPost("/api/shift-reports/pdf/{shiftId:int}", (int shiftId) =>
    Results.File(OnePagePdf($"MELTSHOP Shift Report - shift {shiftId}"), "application/pdf", $"shift-{shiftId}.pdf"));

// Each accepted message is written as received, one JSON file a message.
app.MapPost("/smtp/email", async (HttpRequest request) =>
{
    if (request.Headers["api-key"] != relayApiKey)
    {
        return Results.Json(new { code = "unauthorized", message = "Key not found" }, statusCode: 401);
    }

    string messageId = $"<{Guid.NewGuid():N}@stand-in.local>";
    using var reader = new StreamReader(request.Body);
    string body = await reader.ReadToEndAsync();
    await File.WriteAllTextAsync(Path.Combine(outbox, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"), body);
    return Results.Json(new { messageId }, statusCode: 201);
});

app.Run();

static byte[] OnePagePdf(string text)
{
    string content = $"BT /F1 18 Tf 72 720 Td ({text}) Tj ET";
    string[] objects =
    [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
    ];

    var pdf = new StringBuilder("%PDF-1.4\n");
    var offsets = new List<int>();
    for (int i = 0; i < objects.Length; i++)
    {
        offsets.Add(pdf.Length);
        pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
    }
    int xref = pdf.Length;
    pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
    foreach (int offset in offsets)
    {
        pdf.Append($"{offset:D10} 00000 n \n");
    }
    pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return Encoding.ASCII.GetBytes(pdf.ToString());
}
