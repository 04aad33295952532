/*
 * Contract for checking that a request comes from the expected recorder by source IP, exposing
 * defaults and simulation switches, and for mapping a source IP to a recorder.
 * RecorderResolutionOutcome lists how that mapping can end.
 */
using Microsoft.AspNetCore.Http;

namespace Zallevia.RecordNow.WebUI;
public interface IDeviceValidationService
{
    bool IsEnabled { get; }
    bool DefaultEnforce { get; }
    Guid DefaultRecorderId { get; }
    bool? AllowSimulation { get; }
    string? DefaultSimulatedSourceIp { get; }
    IReadOnlyList<string> SimulationAllowedEnvironments { get; }
    bool AllowSourceIpOverride { get; }

    Task<string?> GetExpectedIpAsync(Guid recorderId, CancellationToken ct = default);
    string? GetActualIp(HttpContext ctx);
    Task<RecorderResolutionResult> ResolveRecorderAsync(string? sourceIp, bool forceIpCompliance, CancellationToken ct = default);
}
public enum RecorderResolutionOutcome
{
    Resolved,
    NotMapped,
    AmbiguousMapping,
    DefaultRecorder,
    DefaultRecorderMissing,
    PanoptoQueryFailed,
    ApiUnreachable,
    Error
}
