/*
 * Builds the plain-text report that goes on the clipboard, one labelled line per fact, from the
 * settings, the signed-in user, the last error, the running services and this PC's addresses.
 * Every line is always written: a missing value is shown as a readable placeholder such as "none",
 * "-" or "not registered" instead of being left out. The version is worked out once, when the type
 * is first used. Nothing is kept between calls, so Build can be called at any time.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Zallevia.CaptureStart.Desktop.Core.Hosting;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Settings;

namespace Zallevia.CaptureStart.Desktop.Core.Diagnostics;

/// <summary>
/// The text "Copy diagnostics" puts on the clipboard: version, machine, site, registration, the
/// last error and where the logs are. Never a password or a key.
/// </summary>
public static class DiagnosticsReport
{
    /// <summary>
    /// The informational version, which may carry a suffix, comes first. If it is absent the
    /// assembly version is used, and "unknown" if that is absent too.
    /// </summary>
    public static string Version { get; } =
        typeof(DiagnosticsReport).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(DiagnosticsReport).Assembly.GetName().Version?.ToString()
        ?? "unknown";

    /// <summary>
    /// Both settings and thisPcAddresses must be non-null, because their members are read directly.
    /// An empty address list is shown as "none".
    /// </summary>
    public static string Build(DesktopSettings settings, string settingsLocation, string? signedInUser, LastError? last,
        LaunchContext? running, IReadOnlyCollection<string> thisPcAddresses)
    {
        var text = new StringBuilder()
            .AppendLine($"Zallevia Capture Start {Version}")
            .AppendLine($"When: {DateTime.UtcNow:u}")
            .AppendLine($"Machine: {Environment.MachineName} ({RuntimeInformation.OSDescription}, {RuntimeInformation.FrameworkDescription})")
            .AppendLine($"This PC's addresses: {(thisPcAddresses.Count == 0 ? "none" : string.Join(", ", thisPcAddresses))}")
            .AppendLine("Panopto site: " + (PanoptoDirectory.HostOf(settings.PanoptoBaseUrl ?? "") is { Length: > 0 } host ? host : "not set up"))
            .AppendLine($"Signed in: {signedInUser ?? "no"}")
            .AppendLine($"Room: {settings.RoomName ?? "not registered"} (code {settings.RoomCode ?? "-"})")
            .AppendLine($"Recorder: {settings.RecorderName ?? "-"} ({settings.RecorderId?.ToString() ?? "-"})")
            .AppendLine($"Folder override: {settings.FolderOverrideId?.ToString() ?? "none"}; lectern check {(settings.SkipLecternPcCheck ? "skipped" : "on")}")
            .AppendLine($"Services: {(running is null ? "not running" : $"{running.ApiBase} and {running.WebBase}, recording into {running.Folder.Name}")}")
            .AppendLine("Last error: " + (last is null ? "none" : $"{last.Code} at {last.AtUtc:u}: {last.Message}"))
            .AppendLine($"Settings file: {settingsLocation}")
            .AppendLine($"Logs: {AppPaths.LogsDir}");
        return text.ToString();
    }
}
