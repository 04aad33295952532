// Stands in for the Pearl recorder control gateway (a device, so a plain stand-in): status, events,
// pause and resume, on the paths the API's settings name, behind the gateway's API key header.
namespace Zallevia.Stubs;

/// <summary>
/// Every route passes the subscription-key filter, then WithDevice finds the device by address,
/// ignoring case, while holding data.Gate, so reads and the changes made by Change never
/// interleave; pause and resume each accept only one prior event status.
/// </summary>
public static class PearlStandIn
{
    public static void MapPearl(this WebApplication app, StubData data, string apiKey)
    {
        var pearl = app.MapGroup("/pearl/devices/{deviceAddress}").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers["Ocp-Apim-Subscription-Key"] == apiKey
                ? await next(ctx)
                : Results.Json(new { message = "Access denied due to invalid subscription key." }, statusCode: 401));

        pearl.MapGet("/status", (string deviceAddress) => WithDevice(data, deviceAddress, d => Results.Ok(new
        {
            d.State,
            IsRecording = d.State == "Recording",
            CurrentEventId = d.Events.FirstOrDefault(e => e.Status is "live" or "paused")?.EventId,
        })));

        pearl.MapGet("/events", (string deviceAddress) => WithDevice(data, deviceAddress, d => Results.Ok(new
        {
            Events = d.Events.Select(e => new { e.EventId, e.Title, e.Status, StartsAtUtc = e.StartUtc, EndsAtUtc = e.EndUtc }),
        })));

        pearl.MapPost("/events/{eventId}/pause", (string deviceAddress, string eventId)
            => Change(data, deviceAddress, eventId, from: "live", to: "paused", deviceState: "Paused"));
        pearl.MapPost("/events/{eventId}/resume", (string deviceAddress, string eventId)
            => Change(data, deviceAddress, eventId, from: "paused", to: "live", deviceState: "Recording"));
    }

    private static IResult WithDevice(StubData data, string address, Func<StubPearlDevice, IResult> answer)
    {
        lock (data.Gate)
        {
            var device = data.PearlDevices.FirstOrDefault(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase));
            return device is null
                ? Results.Json(new { success = false, message = $"No device '{address}'.", errorCode = "DEVICE_NOT_FOUND" }, statusCode: 404)
                : answer(device);
        }
    }

    /// <summary>Moves an event from one status to the next, or says why it cannot (404 or 409).</summary>
    private static IResult Change(StubData data, string address, string eventId, string from, string to, string deviceState)
        => WithDevice(data, address, device =>
        {
            var e = device.Events.FirstOrDefault(x => x.EventId == eventId);
            if (e is null)
            {
                return Results.Json(new { success = false, message = $"No event '{eventId}'.", errorCode = "EVENT_NOT_FOUND" }, statusCode: 404);
            }

            if (e.Status != from)
            {
                return Results.Json(new { success = false, message = $"The event is {e.Status}, not {from}.", errorCode = "WRONG_STATE" }, statusCode: 409);
            }

            (e.Status, device.State) = (to, deviceState);
            return Results.Ok(new { success = true, message = $"Event {eventId} is {to}.", correlationId = Guid.NewGuid().ToString("n") });
        });
}
