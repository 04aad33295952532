/*
 * Contract for reporting named counts and measurements with optional string dimensions; Count's
 * value defaults to one.
 */
namespace Zallevia.RecordNow.Abstractions;

/// <summary>Vendor-neutral metric / business-stat abstraction.</summary>
public interface IAppMetrics
{
    void Count(
        string name,
        double value = 1,
        IReadOnlyDictionary<string, string>? dimensions = null);

    void Measure(
        string name,
        double value,
        IReadOnlyDictionary<string, string>? dimensions = null);
}
