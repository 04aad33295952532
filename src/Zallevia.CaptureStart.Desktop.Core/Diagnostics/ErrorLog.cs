using Microsoft.Extensions.Logging;
using Zallevia.CaptureStart.Desktop.Core.Hosting;

namespace Zallevia.CaptureStart.Desktop.Core.Diagnostics;

/// <summary>
/// <see cref="IErrorLog"/> that keeps the last error for the screen and writes each one to the
/// desktop's log (the provider <see cref="CaptureStartLogging"/> set up), code first.
/// </summary>
public sealed class ErrorLog : IErrorLog
{
    private readonly object _gate = new();
    private LastError? _last;

    public LastError? Last
    {
        get { lock (_gate) return _last; }
    }

    public void Record(string plainMessage, string? code)
    {
        lock (_gate) _last = new LastError(plainMessage, code, DateTime.UtcNow);
        HostedLogging.Provider?.CreateLogger("Zallevia.CaptureStart.Desktop.Errors")
            .LogWarning("{Code} {Message}", code ?? "CS-NONE", plainMessage);
    }
}
