/*
 * Sends counts and measurements to Application Insights as metric telemetry. Both public methods
 * go through one private helper, so they differ only in that a count defaults to a value of 1.
 * Each dimension is copied into the metric's properties by key. Any exception while building or
 * tracking the metric is swallowed.
 */
using System.Collections.Generic;
using Zallevia.RecordNow.Abstractions;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace Zallevia.RecordNow.Telemetry.ApplicationInsights;

/// <summary>
/// <see cref="IAppMetrics"/> over an Application Insights <see cref="TelemetryClient"/>.
/// Swapped in when a <see cref="TelemetryClient"/> is registered.
/// </summary>
public sealed class AppInsightsAppMetrics : IAppMetrics
{
    private readonly TelemetryClient _client;

    public AppInsightsAppMetrics(TelemetryClient client) => _client = client;

    /// <summary>
    /// With the default value, each call with no value records one occurrence under the given name.
    /// </summary>
    public void Count(string name, double value = 1, IReadOnlyDictionary<string, string>? dimensions = null)
        => Track(name, value, dimensions);

    public void Measure(string name, double value, IReadOnlyDictionary<string, string>? dimensions = null)
        => Track(name, value, dimensions);

    private void Track(string name, double value, IReadOnlyDictionary<string, string>? dimensions)
    {
        try
        {
            var metric = new MetricTelemetry(name, value);
            if (dimensions is not null)
            {
                foreach (var kv in dimensions)
                {
                    metric.Properties[kv.Key] = kv.Value;
                }
            }

            _client.TrackMetric(metric);
        }
        catch
        {
            // Telemetry must never break the host.
        }
    }
}
