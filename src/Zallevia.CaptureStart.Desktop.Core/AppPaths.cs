namespace Zallevia.CaptureStart.Desktop.Core;

/// <summary>
/// Where the desktop keeps its files: one per-user folder under the local application data, so
/// nothing needs a writable install folder. Each folder is created when it is asked for.
/// </summary>
public static class AppPaths
{
    public static string Root => Folder(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Zallevia", "Capture Start"));

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string LicenceStateFile => Path.Combine(Root, "licence-state.json");

    public static string CredentialsDir => Folder(Path.Combine(Root, "credentials"));

    public static string LogsDir => Folder(Path.Combine(Root, "logs"));

    public static string WebViewDataDir => Folder(Path.Combine(Root, "webview"));

    private static string Folder(string path) => Directory.CreateDirectory(path).FullName;
}
