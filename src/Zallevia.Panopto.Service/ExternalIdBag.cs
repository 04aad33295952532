/*
 * Static helpers that read and rewrite a semicolon-separated "key:value" string in the same format
 * PanoptoExternalIdBag handles. Get, Set and Remove each parse into a fresh case-insensitive
 * dictionary, and Set and Remove rebuild the whole string.
 */
namespace Zallevia.Panopto.Service;

public static class ExternalIdBag
{
    private const char Sep = ';';
    private const char KeySep = ':';
    private const char LegacyKeySep = '=';

    public static Dictionary<string, string> Parse(string? raw)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return d;
        }

        foreach (var part in raw.Split(Sep, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Whichever of ':' or '=' comes first ends the key, so "a=b:c" gives key "a" and value
            // "b:c".
            var i = part.IndexOfAny([KeySep, LegacyKeySep]);
            // Skips parts with no separator, parts where the separator comes first (empty key),
            // and parts with nothing after it.
            if (i <= 0 || i == part.Length - 1)
            {
                continue;
            }

            // A later duplicate key overwrites an earlier one, with keys compared
            // case-insensitively.
            d[part[..i].Trim()] = part[(i + 1)..].Trim();
        }

        return d;
    }

    /// <summary>
    /// Always writes ':', so legacy '=' pairs come back normalized; pair order follows the
    /// dictionary's enumeration.
    /// </summary>
    public static string Build(Dictionary<string, string> dict) =>
        dict.Count == 0
            ? string.Empty
            : string.Join(Sep, dict.Select(kv => $"{kv.Key}{KeySep}{kv.Value}"));

    public static string? GetKey(string? raw, string key) =>
        Parse(raw).TryGetValue(key, out var v) ? v : null;

    public static string SetKey(string? raw, string key, string value)
    {
        var d = Parse(raw);
        d[key] = value;
        return Build(d);
    }

    public static string RemoveKey(string? raw, string key)
    {
        var d = Parse(raw);
        d.Remove(key);
        return Build(d);
    }
}
