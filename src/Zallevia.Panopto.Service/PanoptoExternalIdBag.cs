/*
 * Mutable holder for the "key:value;..." external-id string. Parse tolerates malformed parts and
 * legacy '=' separators. Set rejects keys and values containing characters that would shift pair
 * or key boundaries. ToExternalIdString writes a key-sorted form using ':' only. Values read by
 * Parse are kept as they were, even ones Set would reject.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Zallevia.Panopto.Service;

public sealed class PanoptoExternalIdBag
{
    /// <summary>
    /// Keys compare case-insensitively as built by Parse, and the instance keeps this dictionary as
    /// its own.
    /// </summary>
    private readonly Dictionary<string, string> _values;

    private PanoptoExternalIdBag(Dictionary<string, string> values)
    {
        _values = values;
    }

    public static PanoptoExternalIdBag Parse(string? raw)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new PanoptoExternalIdBag(d);
        }

        foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = part.IndexOfAny([':', '=']);
            if (i <= 0 || i == part.Length - 1)
            {
                continue;
            }

            var key = part[..i].Trim();
            var value = part[(i + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(key))
            {
                d[key] = value;
            }
        }

        return new PanoptoExternalIdBag(d);
    }

    /// <summary>
    /// Wraps rather than copies, so the view reflects later Set and Remove calls.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values => new ReadOnlyDictionary<string, string>(_values);

    /// <summary>
    /// On a miss, value is null despite the non-nullable out type.
    /// </summary>
    public bool TryGet(string key, out string value) => _values.TryGetValue(key, out value!);

    public void Set(string key, string value)
    {
        ValidateKey(key);
        ValidateValue(value);
        _values[key] = value;
    }

    public bool Remove(string key) => _values.Remove(key);

    public string ToExternalIdString()
    {
        if (_values.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        // Sorting case-insensitively makes equal bags serialize identically whatever the insertion
        // order; for example, {b:2, A:1} writes "A:1;b:2".
        foreach (var kv in _values.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (sb.Length > 0)
            {
                sb.Append(';');
            }

            sb.Append(kv.Key);
            sb.Append(':');
            sb.Append(kv.Value);
        }

        return sb.ToString();
    }

    private static void ValidateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("ExternalId key cannot be blank.", nameof(key));
        }
        // '=' is banned along with ':' and ';' because Parse treats it as a key separator too.
        if (key.Contains(':') || key.Contains('=') || key.Contains(';'))
        {
            throw new ArgumentException("ExternalId key cannot contain ':', '=' or ';'.", nameof(key));
        }
    }

    private static void ValidateValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("ExternalId value cannot be blank.", nameof(value));
        }
        // Only ';' is banned in values; ':' and '=' are allowed because Parse splits at the first
        // separator, which falls inside the key.
        if (value.Contains(';'))
        {
            throw new ArgumentException("ExternalId value cannot contain ';'.", nameof(value));
        }
    }
}
