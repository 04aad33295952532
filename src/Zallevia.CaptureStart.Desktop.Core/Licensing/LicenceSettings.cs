using Microsoft.Win32;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>
/// What a site's installer wrote to the registry: its Key, the address of its
/// licence server and the length of its trial. Without them the software is
/// unchanged.
/// </summary>
public sealed record LicenceSettings(string? SiteKey, Uri? Server, int TrialDays)
{
    /// <summary>Settings with neither a Key nor a server.</summary>
    public static LicenceSettings NotConfigured { get; } = new(null, null, DefaultTrialDays);

    /// <summary>
    /// Read from the 64-bit view below, so a 32-bit process still finds the key the installer wrote
    /// there.
    /// </summary>
    public const string RegistryPath = @"Software\Calnevel\Zallevia Capture Start";

    /// <summary>A site's Key. Absent => the software is not part of the scheme.</summary>
    public string? SiteKey { get; init; } = SiteKey;

    /// <summary>The site's licence server, https unless it is this computer.</summary>
    public Uri? Server { get; init; } = Server;
    /// <summary>
    /// The names of the registry values, not the values themselves.
    /// </summary>
    public const string SiteKeyValue = "SiteKey";
    public const string ServerValue = "LicenceServer";

    /// <summary>The length of the trial, in days.</summary>
    public int TrialDays { get; init; } = TrialDays;

    /// <summary>The length of a trial that was given none, and of one given
    /// something that is no number of days.</summary>
    public const int DefaultTrialDays = 30;
    public const string TrialDaysValue = "TrialDays";

    /// <summary>Both the Key and the server: either alone is of no use.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(SiteKey) && Server != null;

    /// <summary>What the installer wrote under this computer's key.
    /// Absent is an answer, not a mistake.</summary>
    public static LicenceSettings FromRegistry() =>
        Read(RegistryHive.LocalMachine, RegistryPath);

    /// <summary>Read from 'path', under 'hive', so tests can use a key of
    /// their own.</summary>
    internal static LicenceSettings Read(RegistryHive hive, string path)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            // No key at all means the site is not configured, which is a normal answer.
            using var key = root.OpenSubKey(path);
            if (key == null)
            {
                return NotConfigured;
            }
            // A value of the wrong registry type is read as absent by the 'as string' casts.
            return From(
                key.GetValue(SiteKeyValue) as string,
                key.GetValue(ServerValue) as string,
                key.GetValue(TrialDaysValue));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // A key that cannot be read is treated as absent.
            return NotConfigured;
        }
    }

    /// <summary>The values as a registry would hold them.</summary>
    internal static LicenceSettings From(string? siteKey, string? server, object? trialDays) =>
        new(string.IsNullOrWhiteSpace(siteKey) ? null : siteKey.Trim(),
            ServerFrom(server),
            TrialDaysFrom(trialDays));

    /// <summary>A server's address: https, or http on this computer, cut to
    /// its path with one trailing slash; null for anything else.</summary>
    internal static Uri? ServerFrom(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Relative addresses are refused; only absolute ones can be checked for scheme and host.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Plain http only where the traffic never leaves this computer.
        if (!(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            return null;
        }
        return new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
    }

    private static int TrialDaysFrom(object? value)
    {
        // A DWORD arrives as int and a string value as text; either must be 1 to 365, else the
        // default of 30 applies.
        if (value is int days && days is > 0 and <= 365)
        {
            return days;
        }
        if (value is string text && int.TryParse(text.Trim(), out days) && days is > 0 and <= 365)
        {
            return days;
        }
        return DefaultTrialDays;
    }

    /// <summary>Shows only whether the Key is there, never the Key itself.</summary>
    public override string ToString() => $"LicenceSettings {{ " +
        $"SiteKey = {(SiteKey == null ? "absent" : $"present ({SiteKey.Length} characters)")}, " +
        $"Server = {Server?.ToString() ?? "absent"}, TrialDays = {TrialDays} }}";
}
