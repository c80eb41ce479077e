using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

// The tests share one database and one outbox.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telbetec.ShiftReportEmailService.Tests;

/// <summary>
/// The shipped appsettings.json, the database and the stand-in server's outbox that stubs/start.sh
/// starts.
/// </summary>
internal static class Env
{
    public static readonly string AppDir = AppContext.BaseDirectory;

    public static readonly string Outbox = Path.Combine(RepoRoot(), ".run", "outbox");

    private static readonly string ConnectionString = JsonNode.Parse(Settings())!["ConnectionStrings"]!["MESF"]!.GetValue<string>();

    /// <summary>
    /// appsettings.json as shipped, with the ShiftReportService keys named by path ("EmailFrom",
    /// "BrevoSettings:RelayApiKey") removed and others set.
    /// </summary>
    public static string Settings(string? remove = null, (string Path, string Value)? set = null)
    {
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppDir, "appsettings.json")))!;
        if (remove != null)
        {
            var (parent, name) = Locate(json, remove);
            parent.Remove(name);
        }
        if (set is { } change)
        {
            var (parent, name) = Locate(json, change.Path);
            parent[name] = change.Value;
        }
        return json.ToJsonString();
    }

    private static (JsonObject Parent, string Name) Locate(JsonNode json, string path)
    {
        var parts = ("ShiftReportService:" + path).Split(':');
        var parent = json;
        foreach (var part in parts[..^1])
        {
            parent = parent[part]!;
        }
        return (parent.AsObject(), parts[^1]);
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppDir);
        while (!File.Exists(Path.Combine(dir.FullName, "ShiftReportEmailService.slnx")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }

    /// <summary>
    /// Empties the database and the outbox, then seeds the settings, the SHIFT_REPORT recipients
    /// (null for none) and three shifts: 2000 (Night, crew C), 2001 (Day, crew A) that ended
    /// <paramref name="previousEndedMinutesAgo"/> ago, and 2002 (Night, crew B) running now.
    /// </summary>
    public static void Seed(string enabled = "1", string? to = "ops@mill.test; lead@mill.test", string? bcc = "archive@mill.test", int previousEndedMinutesAgo = 120)
    {
        foreach (var file in Directory.Exists(Outbox) ? Directory.GetFiles(Outbox) : [])
        {
            File.Delete(file);
        }

        Sql("TRUNCATE utl.settings, mes.shifts, telbetec.emailrecipientsresources, telbetec.shiftreportemail");
        Sql("INSERT INTO utl.settings VALUES ('SHIFT_REPORT_EMAIL_POLL_MINUTES', '5'), ('SHIFT_REPORT_EMAIL_DELAY_MINUTES', '30'), ('TELBETEC_SHIFT_REPORT_EMAIL_ENABLED', $1)", enabled);
        Sql("INSERT INTO telbetec.emailrecipientsresources VALUES ('SHIFT_REPORT', $1, $2)", (object?)to ?? DBNull.Value, (object?)bcc ?? DBNull.Value);

        var previousEnd = DateTime.UtcNow.AddMinutes(-previousEndedMinutesAgo);
        Sql("INSERT INTO mes.shifts VALUES ($1, $2, $3, $4, 'N', 'C')", 2000, new DateTime(2026, 12, 1), previousEnd.AddHours(-24), previousEnd.AddHours(-12));
        Sql("INSERT INTO mes.shifts VALUES ($1, $2, $3, $4, 'D', 'A')", 2001, new DateTime(2026, 12, 2), previousEnd.AddHours(-12), previousEnd);
        Sql("INSERT INTO mes.shifts VALUES ($1, $2, $3, $4, 'N', 'B')", 2002, new DateTime(2026, 12, 2), previousEnd, DateTime.UtcNow.AddHours(12));
    }

    public static void LogSend(int shiftId, DateTime sentAtUtc, string status) =>
        Sql("INSERT INTO telbetec.shiftreportemail (shiftid, sentat, recipients, status) VALUES ($1, $2, 'ops@mill.test', $3)", shiftId, sentAtUtc, status);

    /// <summary>
    /// The send log, oldest first.
    /// </summary>
    public static List<(int ShiftId, string Recipients, string Status)> SendLog()
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand("SELECT shiftid, recipients, status FROM telbetec.shiftreportemail ORDER BY id", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<(int, string, string)>();
        while (reader.Read())
        {
            rows.Add((reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
        }
        return rows;
    }

    /// <summary>
    /// The messages the stand-in relay accepted, oldest first, as received.
    /// </summary>
    public static List<JsonElement> Messages() =>
        (Directory.Exists(Outbox) ? Directory.GetFiles(Outbox) : []).Order()
            .Select(file => JsonDocument.Parse(File.ReadAllText(file)).RootElement).ToList();

    public static List<string> Emails(JsonElement message, string field) =>
        message.TryGetProperty(field, out var list) ? list.EnumerateArray().Select(e => e.GetProperty("email").GetString()!).ToList() : [];

    public static string AttachmentText(JsonElement message) =>
        Encoding.ASCII.GetString(message.GetProperty("attachment")[0].GetProperty("content").GetBytesFromBase64());

    private static void Sql(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the built program as a user does, in a new working directory that holds the given
    /// appsettings.json, or none when it is null; returns the exit code, what it printed, and the directory.
    /// </summary>
    public static (int ExitCode, string Output, string WorkDir) Run(string? settings, params string[] args)
    {
        string workDir = Directory.CreateTempSubdirectory("shift-report-cli-").FullName;
        if (settings != null)
        {
            File.WriteAllText(Path.Combine(workDir, "appsettings.json"), settings);
        }

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppDir, "ShiftReportEmailService.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        string stderr = process.StandardError.ReadToEnd();
        if (!process.WaitForExit(60_000))
        {
            process.Kill(entireProcessTree: true);
        }
        return (process.ExitCode, stdout.Result + stderr, workDir);
    }
}

/// <summary>
/// The Worker in a host as Program.cs registers it under the Service Control Manager, with its log
/// lines kept for the test.
/// </summary>
internal sealed class WorkerHost : IAsyncDisposable, ILoggerProvider, ILogger
{
    private readonly IHost _host;
    private readonly ConcurrentQueue<string> _log = new();

    public WorkerHost(string settings)
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        builder.Configuration.AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(settings)));
        builder.Logging.SetMinimumLevel(LogLevel.Debug).AddProvider(this);
        builder.Services.AddTransient<ExecutionProcedureService>();
        builder.Services.AddHostedService<Worker>();
        _host = builder.Build();
        _host.Start();
    }

    /// <summary>
    /// Waits up to 30 seconds for the condition; false if it never held.
    /// </summary>
    public static async Task<bool> WaitAsync(Func<bool> condition)
    {
        for (var started = Stopwatch.StartNew(); started.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(100))
        {
            if (condition())
            {
                return true;
            }
        }
        return false;
    }

    public Task<bool> WaitForLogAsync(string text) => WaitAsync(() => _log.Any(line => line.Contains(text)));

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }

    ILogger ILoggerProvider.CreateLogger(string categoryName) => this;
    void IDisposable.Dispose() { }
    IDisposable? ILogger.BeginScope<TState>(TState state) => null;
    bool ILogger.IsEnabled(LogLevel logLevel) => true;
    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        _log.Enqueue(formatter(state, exception));
}
