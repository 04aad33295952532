/*
 * Checks what AddRecordNowTelemetry puts behind IAuditLog and IAppMetrics, and what each records.
 * Without a TelemetryClient, events become log entries and metrics are dropped. With a
 * TelemetryClient registered, even one added after the call, both go to Application Insights, and
 * CapturingChannel catches them. CapturingLoggerProvider keeps each log entry together with the
 * scope open when it was written, so the scope properties can be checked.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zallevia.RecordNow.Abstractions;

namespace Zallevia.RecordNow.Telemetry.ApplicationInsights.Tests;

/// <summary>Which audit log and metrics AddRecordNowTelemetry registers, and what they record.</summary>
public class RecordNowTelemetryTests
{
    /// <summary>
    /// Shared by two tests. The second derives its event from this one with a with expression and
    /// still expects the RoomCode property.
    /// </summary>
    private static readonly AuditEvent Started = new AuditEvent
    {
        Name = "Recording.Started",
        Class = TelemetryClass.WorkflowProgress,
        Actor = "jdoe",
        Outcome = "Success",
        CorrelationId = "corr-1",
    }.With("RoomCode", "B202");

    [Fact]
    public void Without_a_client_events_go_to_the_audit_log_category_and_metrics_are_dropped()
    {
        var logs = new CapturingLoggerProvider();
        // The minimum level is Trace so that the Debug entry for the Diagnostic event is not
        // filtered out.
        var services = new ServiceCollection()
            .AddLogging(b => b.AddProvider(logs).SetMinimumLevel(LogLevel.Trace))
            .AddRecordNowTelemetry();
        using var sp = services.BuildServiceProvider();

        var audit = sp.GetRequiredService<IAuditLog>();
        Assert.IsType<LoggingAuditLog>(audit);
        Assert.Same(NullAppMetrics.Instance, sp.GetRequiredService<IAppMetrics>());

        // Three records produce two entries. The workflow event is logged at Information in the
        // audit category, with its properties as the log scope. The Diagnostic probe is logged at
        // Debug, and the null event produces nothing.
        audit.Record(Started);
        audit.Record(new AuditEvent { Name = "Probe", Class = TelemetryClass.Diagnostic });
        audit.Record(null!);

        Assert.Collection(logs.Entries,
            e =>
            {
                Assert.Equal((LoggingAuditLog.Category, LogLevel.Information), (e.Category, e.Level));
                Assert.Contains("AUDIT Recording.Started class=WorkflowProgress actor=jdoe", e.Message);
                Assert.Equal("B202", e.Scope!["RoomCode"]);
            },
            e => Assert.Equal(LogLevel.Debug, e.Level));
    }

    [Fact]
    public void A_client_registered_later_sends_events_and_metrics_to_application_insights()
    {
        var channel = new CapturingChannel();
        var config = new TelemetryConfiguration
        {
            ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000001",
            TelemetryChannel = channel,
        };
        var services = new ServiceCollection().AddLogging().AddRecordNowTelemetry();
        // The TelemetryClient is added after AddRecordNowTelemetry, yet the Application Insights
        // audit log is chosen. So the choice is made when IAuditLog is resolved, not when the call
        // runs.
        services.AddSingleton(new TelemetryClient(config));
        using var sp = services.BuildServiceProvider();

        Assert.IsType<AppInsightsAuditLog>(sp.GetRequiredService<IAuditLog>());
        // A blank Target is left out of the event's properties.
        sp.GetRequiredService<IAuditLog>().Record(Started with { Target = " " });
        sp.GetRequiredService<IAppMetrics>().Count("starts", dimensions: new Dictionary<string, string> { ["Room"] = "B202" });

        // Items arrive in the order sent, the event first. The event carries CorrelationId as its
        // operation id and the class as a TelemetryClass property. A Count given only a name and
        // dimensions arrives as a metric with a sum of 1, and its dimensions become properties.
        var evt = Assert.IsType<EventTelemetry>(channel.Items[0]);
        Assert.Equal("Recording.Started", evt.Name);
        Assert.Equal("corr-1", evt.Context.Operation.Id);
        Assert.Equal("WorkflowProgress", evt.Properties["TelemetryClass"]);
        Assert.Equal("B202", evt.Properties["RoomCode"]);
        Assert.False(evt.Properties.ContainsKey("Target"));
        var metric = Assert.IsType<MetricTelemetry>(channel.Items[1]);
        Assert.Equal(("starts", 1d, "B202"), (metric.Name, metric.Sum, metric.Properties["Room"]));
    }

    [Fact]
    public void An_audit_log_registered_before_the_call_is_kept()
    {
        var services = new ServiceCollection().AddLogging();
        // An IAuditLog registered before AddRecordNowTelemetry is kept rather than replaced.
        services.AddSingleton<IAuditLog>(NullAuditLog.Instance);
        services.AddRecordNowTelemetry();
        using var sp = services.BuildServiceProvider();

        Assert.Same(NullAuditLog.Instance, sp.GetRequiredService<IAuditLog>());
    }

    private sealed class CapturingChannel : ITelemetryChannel
    {
        public List<ITelemetry> Items { get; } = new();
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; } = "";
        /// <summary>
        /// Send only stores the item, so nothing leaves the process and Flush has nothing to do.
        /// </summary>
        public void Send(ITelemetry item) => Items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Scope holds the dictionary state of the scope that was open when the entry was logged, or
    /// null if there was none.
    /// </summary>
    private sealed record Entry(string Category, LogLevel Level, string Message, IReadOnlyDictionary<string, object>? Scope);

    private sealed class CapturingLoggerProvider : ILoggerProvider
    {
        public List<Entry> Entries { get; } = new();
        public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);
        public void Dispose() { }

        private sealed class Logger(CapturingLoggerProvider owner, string category) : ILogger
        {
            /// <summary>
            /// There is only one field, so a nested scope overwrites the outer one and disposing
            /// any scope clears it. Only dictionary states are kept; any other state leaves the
            /// field null.
            /// </summary>
            private IReadOnlyDictionary<string, object>? _scope;
            public IDisposable BeginScope<TState>(TState state) where TState : notnull
            {
                _scope = state as IReadOnlyDictionary<string, object>;
                return new Ends(() => _scope = null);
            }
            /// <summary>
            /// Every level is enabled here, which leaves filtering to the logging setup.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
                => owner.Entries.Add(new Entry(category, logLevel, formatter(state, exception), _scope));
        }

        private sealed class Ends(Action end) : IDisposable
        {
            public void Dispose() => end();
        }
    }
}
