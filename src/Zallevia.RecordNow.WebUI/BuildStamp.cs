using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Zallevia.RecordNow.WebUI;

/// <summary>
/// Resolves and formats the tester-facing build stamp shown in the shell footer.
/// Uses <c>Application:BuildNumber</c>, <c>Application:BuildCommit</c> and <c>Application:BuildDate</c>
/// when configured, else the assembly version, with a short git hash appended when the
/// informational version carries one.
/// </summary>
public static class BuildStamp {
    /// <summary>
    /// Show the stamp unless <c>Application:ShowBuildStamp</c> is explicitly set, in which case
    /// that wins; otherwise hide it in Production and show it everywhere else (the WebUI default).
    /// </summary>
    public static bool ShouldShow(IConfiguration config, string environmentName)
    {
        // Read as nullable so an absent key is told apart from an explicit false.
        var explicitFlag = config.GetValue<bool?>("Application:ShowBuildStamp");
        if (explicitFlag.HasValue) return explicitFlag.Value;
        // A null or blank name never equals "Production", so the stamp shows.
        return !string.Equals(environmentName?.Trim(), "Production", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Short visible label, e.g. "Dev | Build 12 | ed1d63e".</summary>
    public static string Label(IConfiguration config, string environmentName) {
        var (buildText, commitText, buildDate) = Resolve(config);

        // The commit part is dropped when no commit is known.
        var parts = new List<string> { EnvName(environmentName), buildText };
        if (!string.IsNullOrWhiteSpace(commitText)) parts.Add(commitText);

        return string.Join(" | ", parts);
    }

    /// <summary>Accessible (aria-label) variant of the same content for assistive tech.</summary>
    public static string AccessibleLabel(IConfiguration config, string environmentName) {
        var (buildText, commitText, buildDate) = Resolve(config);

        var label = $"Build information. Environment {EnvName(environmentName)}, {buildText}";
        if (!string.IsNullOrWhiteSpace(commitText)) label += $", commit {commitText}";
        if (!string.IsNullOrWhiteSpace(buildDate)) label += $", built {buildDate}";
        return label;
    }

    // Prefers the explicit config tokens over the assembly version.
    internal static (string BuildText, string? CommitText, string? BuildDate) Resolve(IConfiguration config) {
        var buildNumber = Trimmed(config["Application:BuildNumber"]);
        var buildCommit = Trimmed(config["Application:BuildCommit"]);
        var buildDate = Trimmed(config["Application:BuildDate"]);
        var (version, hash) = SplitInformationalVersion(InformationalVersion());

        // A configured BuildNumber wins; otherwise the text before '+' is used, e.g. "Version
        // 0.5.3".
        var buildText = buildNumber is { Length: > 0 } ? $"Build {buildNumber}" : $"Version {version}";
        // A configured commit wins over the hash after '+'; either is cut to seven characters.
        var commitText = Shorten(buildCommit ?? hash);
        return (buildText, commitText, buildDate);
    }

    private static string EnvName(string environmentName) =>
        !string.IsNullOrWhiteSpace(environmentName) ? environmentName.Trim() : "Unknown";

    private static string? Trimmed(string? s) => !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    private static string InformationalVersion() {
        var assembly = typeof(BuildStamp).Assembly;
        // Falls back to the assembly version, then to "unknown", so Resolve always has text to
        // show.
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
               ?? assembly.GetName().Version?.ToString()
               ?? "unknown";
    }

    /// <summary>Splits an SDK stamp like "0.5.3+ed1d63e7f2ced0a8bc4d2f3956c04cf55b96433c" at the first '+'.</summary>
    private static (string Version, string? Hash) SplitInformationalVersion(string info) {
        var plus = info.IndexOf('+');
        // Splits at the first '+' only. With no '+', the whole string is the version and the hash
        // is null; "0.5.3+abc" gives ("0.5.3", "abc").
        return plus < 0 ? (info, null) : (info[..plus], info[(plus + 1)..]);
    }

    /// <summary>
    /// A commit of seven characters or fewer is kept whole; a blank one becomes null, so no commit
    /// is shown.
    /// </summary>
    private static string? Shorten(string? commit) =>
        string.IsNullOrWhiteSpace(commit) ? null : commit.Length <= 7 ? commit : commit[..7];
}
