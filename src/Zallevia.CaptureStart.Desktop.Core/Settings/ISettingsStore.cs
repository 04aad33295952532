namespace Zallevia.CaptureStart.Desktop.Core.Settings;

/// <summary>Where settings are read and written — a seam so the first-run flow is testable.</summary>
public interface ISettingsStore
{
    /// <summary>
    /// The stage is worked out from what this returns and is never saved in it.
    /// </summary>
    DesktopSettings Load();
    void Save(DesktopSettings settings);
    string SettingsLocation { get; }
}
