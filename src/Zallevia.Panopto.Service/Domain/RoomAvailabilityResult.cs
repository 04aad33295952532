namespace Zallevia.Panopto.Service.Domain;

/// <summary>How long a recorder is free from a moment on, and the bookings that limit it.</summary>
public sealed class RoomAvailabilityResult
{
    public AvailabilityDecision Decision { get; init; }

    public TimeSpan AvailableDuration { get; init; }

    public DateTime SlotStartUtc { get; init; }

    public DateTime SlotEndUtc { get; init; }

    /// <summary>The booking that stops a recording now, when there is one.</summary>
    public RoomBookingSummary? BlockingBooking { get; init; }

    public RoomBookingSummary? NextBooking { get; init; }
}
