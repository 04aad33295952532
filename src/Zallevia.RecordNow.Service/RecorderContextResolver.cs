/*
 * Picks the Panopto remote recorder for a recording request in one of two ways, chosen by the
 * caller's forceIpCompliance flag. Without the flag, the configured default recorder id is fetched
 * and used if it exists. With the flag, every recorder is listed and the one whose ExternalId
 * carries an LP entry equal to the source IP is chosen. Panopto faults and transport errors are
 * logged and turned into a query-failed result instead of propagating, so callers branch on the
 * result's outcome. Only cancellation requested through the token is rethrown.
 */
using System.ServiceModel;
using Zallevia.Panopto.Service;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Zallevia.RecordNow.Service.Domain;
using Zallevia.RecordNow.Service.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.Service;

/// <summary>
/// Resolves the recorder target for a recording request based on options configuration.
/// See <see cref="IRecorderContextResolver"/> for the full contract.
/// </summary>
public sealed class RecorderContextResolver : IRecorderContextResolver
{
    private readonly IRemoteRecorderManagementService _recorders;
    private readonly RecordNowOptions _options;
    private readonly ILogger<RecorderContextResolver> _log;

    public RecorderContextResolver(
        IRemoteRecorderManagementService recorders,
        IOptions<RecordNowOptions> options,
        ILogger<RecorderContextResolver> log)
    {
        _recorders = recorders ?? throw new ArgumentNullException(nameof(recorders));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task<RecorderResolutionResult> ResolveAsync(
        string sourceIp,
        bool forceIpCompliance,
        CancellationToken ct = default)
    {
        // The source IP is ignored on this path, so a call with forceIpCompliance false never
        // lists recorders.
        if (!forceIpCompliance)
            return ResolveDefault();

        return await ResolveByIpAsync(sourceIp, ct);
    }

    // ── Private ──────────────────────────────────────────────────────────────

    private RecorderResolutionResult ResolveDefault()
    {
        var defaultId = _options.DefaultRecorderId;

        // An unset id is Guid.Empty, and it is reported as a missing default recorder without
        // contacting Panopto.
        if (defaultId == Guid.Empty)
        {
            _log.LogWarning(
                "RecorderResolver: IP compliance disabled but RecordNow:DefaultRecorderId is not configured.");
            return RecorderResolutionResult.DefaultRecorderMissing();
        }

        RemoteRecorderManagement.RemoteRecorder? recorder;
        try
        {
            // This lookup is synchronous and takes no cancellation token, unlike the listing on
            // the IP path.
            recorder = _recorders.GetRemoteRecorderById(defaultId);
        }
        catch (FaultException ex)
        {
            _log.LogError(ex,
                "RecorderResolver: Panopto SOAP fault fetching DefaultRecorderId {Id} — faultCode={FaultCode}. Check API credentials. Returning PanoptoQueryFailed.",
                defaultId, ex.Code?.Name);
            return RecorderResolutionResult.QueryFailed();
        }
        catch (Exception ex) when (ex is CommunicationException or TimeoutException)
        {
            _log.LogError(ex,
                "RecorderResolver: Panopto SOAP transport failure fetching DefaultRecorderId {Id} ({ExType}). Returning PanoptoQueryFailed.",
                defaultId, ex.GetType().Name);
            return RecorderResolutionResult.QueryFailed();
        }

        // A null from the lookup gets the same outcome as an unset id, so the caller sees one
        // result for both cases.
        if (recorder is null)
        {
            _log.LogWarning(
                "RecorderResolver: DefaultRecorderId {Id} not found in Panopto.", defaultId);
            return RecorderResolutionResult.DefaultRecorderMissing();
        }

        _log.LogInformation(
            "RecorderResolver: IP enforcement OFF — using default recorder '{Name}' ({Id}).",
            recorder.Name, defaultId);

        return RecorderResolutionResult.DefaultRecorder(defaultId, recorder.Name ?? string.Empty);
    }

    private async Task<RecorderResolutionResult> ResolveByIpAsync(string sourceIp, CancellationToken ct)
    {
        _log.LogInformation(
            "RecorderResolver: IP enforcement ON — searching for LP={SourceIp}.", sourceIp);

        IReadOnlyList<RecorderInfo> all;
        try
        {
            all = await _recorders.ListAllRecordersAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (FaultException ex)
        {
            _log.LogError(ex,
                "RecorderResolver: Panopto SOAP fault for LP={SourceIp} — faultCode={FaultCode}. " +
                "Check API credentials and folder permissions. Returning PanoptoQueryFailed.",
                sourceIp, ex.Code?.Name);
            return RecorderResolutionResult.QueryFailed();
        }
        catch (Exception ex) when (ex is CommunicationException or TimeoutException or OperationCanceledException)
        {
            _log.LogError(ex,
                "RecorderResolver: Panopto SOAP transport failure for LP={SourceIp} ({ExType}) — " +
                "check Panopto:BaseUrl and network connectivity. Returning PanoptoQueryFailed.",
                sourceIp, ex.GetType().Name);
            return RecorderResolutionResult.QueryFailed();
        }

        // Filter by exact LP match from ExternalId.
        var matches = all.Where(r => IsExactLpMatch(r.ExternalId, sourceIp)).ToList();

        _log.LogInformation(
            "RecorderResolver: Found {Count} recorder(s) with LP={SourceIp}.", matches.Count, sourceIp);

        return matches.Count switch
        {
            0 => LogAndReturn(RecorderResolutionResult.NotMapped(),
                    "RecorderResolver: No recorder has LP={SourceIp} — not mapped.", sourceIp),
            1 => LogAndReturn(RecorderResolutionResult.Resolved(matches[0].Id, matches[0].Name),
                    "RecorderResolver: Resolved to recorder '{Name}' ({Id}) for IP {SourceIp}.",
                    matches[0].Name, matches[0].Id, sourceIp),
            _ => LogAndReturn(RecorderResolutionResult.Ambiguous(matches.Count),
                    "RecorderResolver: Ambiguous — {Count} recorders share LP={SourceIp}. Configuration error.",
                    matches.Count, sourceIp),
        };
    }

    /// <summary>
    /// Returns true when the recorder's ExternalId contains an exact (case-insensitive) LP match.
    /// Uses <see cref="PanoptoExternalIdBag"/> for safe parsing — no substring false positives.
    /// </summary>
    private static bool IsExactLpMatch(string? externalId, string sourceIp)
    {
        var bag = PanoptoExternalIdBag.Parse(externalId);
        return bag.TryGet("LP", out var lp) &&
               string.Equals(lp, sourceIp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a structured log and returns <paramref name="result"/>.
    /// All outcome logging uses the logger's structured template mechanism.
    /// </summary>
    private RecorderResolutionResult LogAndReturn(
        RecorderResolutionResult result,
        string template,
        params object[] args)
    {
        // The log level follows the result's outcome: unmapped and ambiguous results are warnings,
        // and every other outcome passed in is informational.
        if (result.Outcome is RecorderResolutionOutcome.NotMapped or RecorderResolutionOutcome.AmbiguousMapping)
            _log.LogWarning(template, args);
        else
            _log.LogInformation(template, args);

        return result;
    }
}
