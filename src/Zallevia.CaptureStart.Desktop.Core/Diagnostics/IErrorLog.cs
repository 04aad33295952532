namespace Zallevia.CaptureStart.Desktop.Core.Diagnostics;

/// <summary>
/// Where the desktop says what went wrong. Every message gets the log line with the exception
/// and a "last error" for the screen — one call, so the screen and the log cannot disagree,
/// and a report can always be lifted from what the user was shown.
/// </summary>
public interface IErrorLog
{
    /// <summary>The last thing that went wrong, or null. The screen shows this; it outlives pages.</summary>
    LastError? Last { get; }

    /// <summary>Shows the message, logs it and records it as the last error.</summary>
    void Record(string plainMessage, string code);
}
