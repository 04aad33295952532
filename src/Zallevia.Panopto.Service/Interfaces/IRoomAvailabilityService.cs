using Zallevia.Panopto.Service.Domain;

namespace Zallevia.Panopto.Service.Interfaces;

/// <summary>Decides how long a recorder is free from a given moment, from its booked sessions.</summary>
public interface IRoomAvailabilityService
{
    Task<RoomAvailabilityResult> GetAvailabilityAsync(
        string recorderName,
        DateTime nowUtc,
        TimeSpan requestedDuration,
        CancellationToken ct = default);
}
