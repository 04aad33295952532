using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using Zallevia.CaptureStart.Desktop.Core.Hosting;

namespace Zallevia.CaptureStart.Desktop.Core.Diagnostics;

/// <summary>
/// The desktop's log: one file a day in the logs folder, kept for two weeks. The same provider is
/// handed to the in-process service hosts through <see cref="HostedLogging.Provider"/>, so one file
/// holds the window's and the services' lines.
/// </summary>
public static class CaptureStartLogging
{
    public const string FilePrefix = "capture-start-";

    public static ILoggerFactory Create(string? logsDir = null)
    {
        var file = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(logsDir ?? AppPaths.LogsDir, FilePrefix + ".log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, shared: true)
            .CreateLogger();
        var provider = new SerilogLoggerProvider(file, dispose: true);
        HostedLogging.Provider = provider;
        return LoggerFactory.Create(b => b.AddProvider(provider));
    }
}
