/*
 * Sets up Serilog and the generic host, then either runs a one-shot command-line command or runs
 * the host as a long-lived service. The bootstrap logger is built from its own configuration
 * before the host exists, so failures while the host is being set up still reach the catch block's
 * fatal log. With any argument, the host is built but never run: a scope is created, and the first
 * argument picks a command whose exit code becomes the process's. Without arguments the host runs
 * until shutdown, and the Worker is registered only when running as a Windows service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using MESF.Core.API.Services;
using Telbetec.ShiftReportEmailService;
using Serilog;

// The file is optional here, so a missing appsettings.json still yields a logger; the host's own
// configuration below requires the file.
var loggingConfig = new ConfigurationBuilder()
    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
    .AddEnvironmentVariables()
    .Build();

Log.Logger = new LoggerConfiguration()
    .ReadFrom.Configuration(loggingConfig)
    .CreateLogger();

try
{
    var builder = Host.CreateApplicationBuilder(args);

    // Host environment variables must carry the SHIFT_REPORT_ prefix to override settings.
    builder.Configuration
        .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
        .AddEnvironmentVariables(prefix: "SHIFT_REPORT_");
    builder.Services.AddSerilog();

    builder.Services.AddTransient<ExecutionProcedureService>();

    // Outside a Windows service no hosted Worker is registered, so running without arguments
    // starts no polling.
    if (WindowsServiceHelpers.IsWindowsService())
    {
        builder.Services.AddWindowsService();
        builder.Services.AddHostedService<Worker>();
    }

    var host = builder.Build();

    // Any argument switches to command mode, and the host is never started.
    if (args.Length > 0)
    {
        using var scope = host.Services.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();
        int exitCode = await RunCliAsync(scope.ServiceProvider, args, logger);
        Log.CloseAndFlush();
        return exitCode;
    }

    await host.RunAsync();
}
catch (Exception ex)
{
    Log.Fatal(ex, "Application terminated unexpectedly");
    return 1;
}
finally
{
    Log.CloseAndFlush();
}

// Reached after normal service shutdown, which exits with 0; a fatal error exits with 1 above.
return 0;

static async Task<int> RunCliAsync(IServiceProvider services, string[] args, ILogger<Program> logger)
{
    // Leading dashes and slashes are stripped and the case is folded, so "--Resend", "/resend" and
    // "RESEND" all become "resend". Exit codes are 0 on success, 1 on failure and 2 for usage
    // errors.
    string command = args[0].TrimStart('-', '/').ToLowerInvariant();
    string[] rest = args[1..];

    switch (command)
    {
        case ResendCommand.Name:
            return await ResendCommand.RunAsync(services, rest);

        default:
            logger.LogError("Unknown argument '{Argument}'. Run without arguments to start the background service, or use 'resend'.", args[0]);
            Console.Error.WriteLine("Usage:");
            Console.Error.WriteLine("  ShiftReportEmailService.exe                              start as background service");
            Console.Error.WriteLine("  ShiftReportEmailService.exe resend <ShiftId> [more...]   regenerate + send reports for past shifts");
            return 2;
    }
}
