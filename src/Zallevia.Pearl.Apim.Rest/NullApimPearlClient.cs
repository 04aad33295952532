/*
 * Takes the place of the HTTP client when recorder control is switched off. Every method logs a
 * warning and returns an already-completed task holding a fixed result: an "Unavailable" status,
 * an empty event list, or a failed control result. No request is sent, and the cancellation token
 * is ignored.
 */
using Microsoft.Extensions.Logging;

namespace Zallevia.Pearl.Apim.Rest;

/// <summary>
/// No-op <see cref="IApimPearlClient"/> used when the feature flag is disabled.
/// All methods return immediately with a disabled result.
/// </summary>
public sealed class NullApimPearlClient : IApimPearlClient
{
    private readonly ILogger<NullApimPearlClient> _logger;

    public NullApimPearlClient(ILogger<NullApimPearlClient> logger)
    {
        _logger = logger;
    }

    public Task<PearlDeviceStatus> GetStatusAsync(string deviceAddress, CancellationToken ct = default)
    {
        _logger.LogWarning(
            "[PearlControl] GetStatus called but recorder control is disabled " +
            "(PearlControlGateway:Enabled=false).");
        // Status code 0 signals that no HTTP call was made, matching the network-failure result
        // from the HTTP client.
        return Task.FromResult(
            new PearlDeviceStatus(deviceAddress, "Unavailable", false, null, 0));
    }

    public Task<IReadOnlyList<PearlRecorderEvent>> ListEventsAsync(
        string deviceAddress, CancellationToken ct = default)
    {
        _logger.LogWarning(
            "[PearlControl] ListEvents called but recorder control is disabled.");
        return Task.FromResult<IReadOnlyList<PearlRecorderEvent>>(
            Array.Empty<PearlRecorderEvent>());
    }

    public Task<PearlControlResult> PauseAsync(
        string deviceAddress, string eventId, CancellationToken ct = default)
    {
        _logger.LogWarning(
            "[PearlControl] Pause called but recorder control is disabled.");
        // Pause and resume return the same failure message, with status code 0.
        return Task.FromResult(
            PearlControlResult.Fail(deviceAddress, "Recorder control is disabled.", 0));
    }

    public Task<PearlControlResult> ResumeAsync(
        string deviceAddress, string eventId, CancellationToken ct = default)
    {
        _logger.LogWarning(
            "[PearlControl] Resume called but recorder control is disabled.");
        return Task.FromResult(
            PearlControlResult.Fail(deviceAddress, "Recorder control is disabled.", 0));
    }
}
