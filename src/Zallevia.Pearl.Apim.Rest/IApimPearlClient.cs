namespace Zallevia.Pearl.Apim.Rest;

/// <summary>
/// Controls a Pearl recorder through the APIM gateway: its status, its events, and pausing and
/// resuming an event.
/// </summary>
public interface IApimPearlClient
{
    Task<PearlDeviceStatus> GetStatusAsync(string deviceAddress, CancellationToken ct = default);

    Task<IReadOnlyList<PearlRecorderEvent>> ListEventsAsync(string deviceAddress, CancellationToken ct = default);

    Task<PearlControlResult> PauseAsync(string deviceAddress, string eventId, CancellationToken ct = default);

    Task<PearlControlResult> ResumeAsync(string deviceAddress, string eventId, CancellationToken ct = default);
}
