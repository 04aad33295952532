/*
 * Metrics sink that discards every count and measurement; the shared Instance serves where metrics
 * are required but nothing should be reported.
 */
namespace Zallevia.RecordNow.Abstractions;

public sealed class NullAppMetrics : IAppMetrics
{
    public static readonly NullAppMetrics Instance = new();

    public void Count(
        string name,
        double value = 1,
        IReadOnlyDictionary<string, string>? dimensions = null)
    {
    }

    public void Measure(
        string name,
        double value,
        IReadOnlyDictionary<string, string>? dimensions = null)
    {
    }
}
