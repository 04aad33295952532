/*
 * Wraps the Record Now API for device IP checks: one call fetches a recorder's authorised lectern
 * IP, and another maps a request's source IP to a recorder with a named outcome. Non-success
 * responses, transport failures and cancellations are logged and turned into null or an error
 * outcome rather than thrown. The settings class holds bound configuration that the service
 * exposes through pass-through properties. A separate session helper keeps a simulated source IP
 * together with a completion flag, and both of its writers set that flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.WebUI;

/// <summary>
/// Calls the Record Now API to obtain the recorder's authorised lectern IP and to resolve
/// a recorder from a source IP.
/// </summary>
public sealed class DeviceValidationService : IDeviceValidationService
{
    /// <summary>
    /// Requests use relative paths, so this client must have a base address.
    /// </summary>
    private readonly HttpClient _http;
    private readonly DeviceValidationSettings _settings;
    private readonly ILogger<DeviceValidationService> _log;

    public DeviceValidationService(
        HttpClient http,
        IOptions<DeviceValidationSettings> options,
        ILogger<DeviceValidationService> log)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // IOptions gives a single snapshot, so settings are read once per service instance.
        _settings = options.Value;
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public bool IsEnabled => _settings.Enabled;

    /// <inheritdoc />
    public bool DefaultEnforce => _settings.DefaultEnforce;

    /// <inheritdoc />
    public Guid DefaultRecorderId => _settings.DefaultRecorderId;

    /// <inheritdoc />
    public bool? AllowSimulation => _settings.AllowSimulation;

    /// <inheritdoc />
    public string? DefaultSimulatedSourceIp => _settings.DefaultSimulatedSourceIp;

    /// <inheritdoc />
    public IReadOnlyList<string> SimulationAllowedEnvironments =>
        _settings.SimulationAllowedEnvironments ?? [];

    /// <inheritdoc />
    public bool AllowSourceIpOverride => _settings.AllowSourceIpOverride;

    /// <inheritdoc />
    public async Task<string?> GetExpectedIpAsync(Guid recorderId, CancellationToken ct = default)
    {
        // A null result stands for a failed status, an empty IP or an unreachable API alike.
        try
        {
            var response = await _http.GetAsync($"/api/record-now/recorder/{recorderId}", ct);
            if (!response.IsSuccessStatusCode)
            {
                _log.LogWarning(
                    "[DeviceValidation] Recorder lookup returned HTTP {Status} for recorder {RecorderId}",
                    (int)response.StatusCode, recorderId);
                return null;
            }

            // A JSON body of null yields a null dto, which the next check treats as no IP.
            var dto = await response.Content.ReadFromJsonAsync<RecorderDetailResponse>(cancellationToken: ct);
            // Whitespace-only values count as absent, so "  " returns null rather than a blank IP.
            return string.IsNullOrWhiteSpace(dto?.AuthorisedLecternIp)
                ? null
                : dto.AuthorisedLecternIp;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _log.LogWarning(ex,
                "[DeviceValidation] API unreachable during recorder lookup for {RecorderId}",
                recorderId);
            return null;
        }
    }

    /// <summary>
    /// Read from the connection itself, not from the API, and null when no remote address is known.
    /// </summary>
    public string? GetActualIp(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString();

    /// <inheritdoc />
    public async Task<RecorderResolutionResult> ResolveRecorderAsync(
        string sourceIp,
        bool forceIpCompliance,
        CancellationToken ct = default)
    {
        try
        {
            // Escaping keeps IPv6 colons out of the raw query, so "::1" is sent as "%3A%3A1".
            var encodedIp = Uri.EscapeDataString(sourceIp);
            // The bool renders as "True" or "False" in the query string.
            var url = $"/api/record-now/resolver?sourceIp={encodedIp}&enforce={forceIpCompliance}";

            var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                _log.LogWarning(
                    "[DeviceValidation] Resolver returned HTTP {Status} for sourceIp={SourceIp} enforce={Enforce}",
                    (int)response.StatusCode, sourceIp, forceIpCompliance);
                // A reachable API that answers with a failure status is reported as Error, kept
                // apart from ApiUnreachable.
                return new RecorderResolutionResult(RecorderResolutionOutcome.Error);
            }

            var apiResult = await response.Content.ReadFromJsonAsync<RecorderResolverApiResponse>(cancellationToken: ct);
            // A literal JSON null body deserialises to null and is also treated as Error.
            if (apiResult is null)
            {
                return new RecorderResolutionResult(RecorderResolutionOutcome.Error);
            }

            // The API sends the outcome as text, so it is mapped to the enum before being logged
            // and returned.
            var outcome = ParseOutcome(apiResult.Outcome);

            _log.LogInformation(
                "[DeviceValidation] Resolver: sourceIp={SourceIp} enforce={Enforce} outcome={Outcome} recorderId={RecorderId}",
                sourceIp, forceIpCompliance, outcome, apiResult.RecorderId);

            return new RecorderResolutionResult(outcome, apiResult.RecorderId, apiResult.RecorderName);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _log.LogWarning(ex,
                "[DeviceValidation] API unreachable during recorder resolution for sourceIp={SourceIp}",
                sourceIp);
            // ApiUnreachable is returned only for transport errors and cancellation, not for bad
            // responses.
            return new RecorderResolutionResult(RecorderResolutionOutcome.ApiUnreachable);
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "resolved", an unknown name or a null outcome falls
    /// through to Error.
    /// </summary>
    private static RecorderResolutionOutcome ParseOutcome(string raw) => raw switch
    {
        "Resolved" => RecorderResolutionOutcome.Resolved,
        "NotMapped" => RecorderResolutionOutcome.NotMapped,
        "AmbiguousMapping" => RecorderResolutionOutcome.AmbiguousMapping,
        "DefaultRecorder" => RecorderResolutionOutcome.DefaultRecorder,
        "DefaultRecorderMissing" => RecorderResolutionOutcome.DefaultRecorderMissing,
        "PanoptoQueryFailed" => RecorderResolutionOutcome.PanoptoQueryFailed,
        _ => RecorderResolutionOutcome.Error
    };

    /// <summary>
    /// The JSON names are camelCase, and only the lectern IP is read from this response.
    /// </summary>
    private sealed record RecorderDetailResponse(
        [property: JsonPropertyName("recorderId")] Guid RecorderId,
        [property: JsonPropertyName("recorderName")] string? RecorderName,
        [property: JsonPropertyName("roomDisplayName")] string? RoomDisplayName,
        [property: JsonPropertyName("authorisedLecternIp")] string? AuthorisedLecternIp);

    /// <summary>
    /// RecorderId is nullable because outcomes such as NotMapped may carry no recorder.
    /// </summary>
    private sealed record RecorderResolverApiResponse(
        [property: JsonPropertyName("outcome")] string Outcome,
        [property: JsonPropertyName("recorderId")] Guid? RecorderId,
        [property: JsonPropertyName("recorderName")] string? RecorderName,
        [property: JsonPropertyName("ambiguousCount")] int AmbiguousCount);
}

/// <summary>
/// Strongly-typed settings for device IP validation and the resolver.
/// </summary>
public sealed class DeviceValidationSettings
{
    /// <summary>Master switch for device IP validation.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Recorder ID used as a fallback when the source IP has no mapping.</summary>
    public Guid DefaultRecorderId { get; set; }

    /// <summary>Default for the IP-sensitive confirm action.</summary>
    public bool DefaultEnforce { get; set; } = true;

    /// <summary>When true, runtime may accept a simulated source IP.</summary>
    public bool? AllowSimulation { get; set; }

    /// <summary>Optional default simulated IP for local / test rooms.</summary>
    public string? DefaultSimulatedSourceIp { get; set; }

    /// <summary>Environment names where simulation is permitted.</summary>
    public string[] SimulationAllowedEnvironments { get; set; } = ["Development", "Test"];

    /// <summary>
    /// With no initialiser this defaults to false, unlike Enabled and DefaultEnforce.
    /// </summary>
    public bool AllowSourceIpOverride { get; set; }
}

/// <summary>
/// Session-backed simulation state for testing source-IP validation off a live lectern.
/// </summary>
public static class RoomSimulationSession
{
    /// <summary>
    /// The flag key stores "1" once simulation setup has been finished either way.
    /// </summary>
    private const string DoneKey = "roomsim.done";
    private const string IpKey = "roomsim.ip";

    /// <summary>
    /// True only for the exact value "1", so an absent key or any other value means not completed.
    /// </summary>
    public static bool IsCompleted(ISession session) =>
        session.GetString(DoneKey) == "1";

    public static string? GetSimulatedIp(ISession session) =>
        session.GetString(IpKey);

    /// <summary>
    /// The IP is stored first, and then setup is marked done, so a completed session here always
    /// carries a simulated IP.
    /// </summary>
    public static void SetSimulatedIp(ISession session, string ip)
    {
        session.SetString(IpKey, ip);
        session.SetString(DoneKey, "1");
    }

    /// <summary>Marks room × recorder setup complete while keeping the real request IP.</summary>
    public static void ClearOverride(ISession session)
    {
        // Removing the IP makes GetSimulatedIp return null while IsCompleted stays true.
        session.Remove(IpKey);
        session.SetString(DoneKey, "1");
    }
}
