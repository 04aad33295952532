using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop.Core.Settings;

/// <summary>
/// Settings as an indented JSON file, by default in <see cref="AppPaths.SettingsFile"/>. A file that
/// is missing or will not load gives fresh settings, so the first-run journey starts again.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly ILogger<JsonSettingsStore> _log;

    public JsonSettingsStore(ILogger<JsonSettingsStore> log, string? path = null)
    {
        _log = log;
        SettingsLocation = path ?? AppPaths.SettingsFile;
    }

    public string SettingsLocation { get; }

    public DesktopSettings Load()
    {
        try
        {
            return File.Exists(SettingsLocation)
                ? JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(SettingsLocation), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "The settings in {File} could not be read; starting from fresh settings.", SettingsLocation);
            return new();
        }
    }

    public void Save(DesktopSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SettingsLocation))!);
        var temporary = SettingsLocation + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Json));
        File.Move(temporary, SettingsLocation, overwrite: true);
    }
}
