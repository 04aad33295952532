namespace Zallevia.Panopto.Service.Domain;

/// <summary>Whether a recorder is free for a requested recording.</summary>
public enum AvailabilityDecision
{
    /// <summary>Free for the whole requested length.</summary>
    Available,

    /// <summary>Free, but a booking starts before the requested end.</summary>
    AvailableForPartialTime,

    /// <summary>Booked now, or free for less than the shortest allowed recording.</summary>
    NotAvailable,
}
