using System.Collections.ObjectModel;

namespace Zallevia.RecordNow.Abstractions;

public sealed record AuditEvent
{
    public required string Name { get; init; }

    public TelemetryClass Class { get; init; } = TelemetryClass.Audit;

    public string? Actor { get; init; }

    public string? Target { get; init; }

    public string? Outcome { get; init; }

    public string? CorrelationId { get; init; }

    public IReadOnlyDictionary<string, string> Properties { get; init; }
        = ReadOnlyDictionary<string, string>.Empty;

    /// <summary>
    /// Returns a new event and leaves this one unchanged; a null, empty or whitespace value is
    /// dropped and the same instance comes back. Keys match ignoring case, so "User" replaces
    /// "user".
    /// </summary>
    public AuditEvent With(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return this;
        }

        // The copy is built case-insensitive whatever comparer the current Properties use; keys
        // there that differ only by case become one, the later replacing the earlier.
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, text) in Properties) copy[name] = text;
        copy[key] = value;
        return this with { Properties = copy };
    }
}
