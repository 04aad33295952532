using Zallevia.Pearl.Apim.Rest;
using Zallevia.RecordNow.Api.Contracts;

namespace Zallevia.RecordNow.Api.Pearl;

/// <summary>
/// Minimal-API routing for the Epiphan Pearl recorder controller. Consumers
/// drive a Pearl through the RecordNow backend instead of each running its own
/// Pearl code. Status/events/pause/resume route through
/// <see cref="IApimPearlClient"/>.
/// </summary>
public static class PearlEndpointMapping
{
    public static void MapPearlEndpoints(this WebApplication app)
    {
        // Auth is the API's global fallback (X-Api-Key or Entra JWT).
        var group = app.MapGroup("/api/pearl");

        // Full device status.
        group.MapGet("/{deviceAddress}/status", async (string deviceAddress, IApimPearlClient pearl, CancellationToken ct) =>
            Results.Ok(await pearl.GetStatusAsync(deviceAddress, ct)));

        // Recording events.
        group.MapGet("/{deviceAddress}/events", async (string deviceAddress, IApimPearlClient pearl, CancellationToken ct) =>
            Results.Ok(await pearl.ListEventsAsync(deviceAddress, ct)));

        // Pause a recording.
        group.MapPost("/{deviceAddress}/events/{eventId}/pause", async (string deviceAddress, string eventId, IApimPearlClient pearl, CancellationToken ct) =>
        {
            // A failed pause is not an exception here; its result body is still returned to the
            // caller, but as 502 so clients can tell the recorder call failed.
            var result = await pearl.PauseAsync(deviceAddress, eventId, ct);
            return result.Success ? Results.Ok(result) : Results.Json(result, statusCode: StatusCodes.Status502BadGateway);
        });

        // Resume a paused recording.
        group.MapPost("/{deviceAddress}/events/{eventId}/resume", async (string deviceAddress, string eventId, IApimPearlClient pearl, CancellationToken ct) =>
        {
            // Same rule as pause: an unsuccessful result keeps its body and maps to 502 rather
            // than 200.
            var result = await pearl.ResumeAsync(deviceAddress, eventId, ct);
            return result.Success ? Results.Ok(result) : Results.Json(result, statusCode: StatusCodes.Status502BadGateway);
        });
    }
}
