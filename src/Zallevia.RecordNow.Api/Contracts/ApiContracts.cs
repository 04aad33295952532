namespace Zallevia.RecordNow.Api.Contracts;

/// <summary>
/// Status is a plain string, so callers must match the exact spellings listed; the default is
/// "Unavailable".
/// </summary>
public sealed class PanoptoAvailabilityResponse
{
    /// <summary>
    /// Available slot: "Available" | "NoRoom" | "NoTimetableData".
    /// Not available: "NoDuration" | "Disabled" | "Unavailable".
    /// </summary>
    public string Status { get; init; } = "Unavailable";

    /// <summary>End of the current booking slot (UTC). Non-null only when Status is the available range.</summary>
    public DateTime? SlotEndUtc { get; init; }

    /// <summary>Next booking after the current recording ends. Only populated when Status is "Available".</summary>
    public NextBookingInfo? NextBooking { get; init; }

    /// <summary>Error sub-code. Populated when Status is "NoDuration", "Disabled", or "Unavailable".</summary>
    public string Sub { get; init; } = string.Empty;
}

public sealed class NextBookingInfo
{
    public DateTime StartUtc { get; init; }

    public DateTime EndUtc { get; init; }

    public string Description { get; init; } = string.Empty;
}

// ---------------------------------------------------------------------------
// Resolver endpoints — encapsulate base-URL, API key, and four-branch routing
// logic that was previously duplicated in PHP, C#, Node, and Python callers.
// ---------------------------------------------------------------------------

/// <summary>
/// Full recorder detail as returned by <c>GET /api/recorders/{id}</c> and as an
/// element of the <c>Recorders</c> list in <c>GET /api/recorders</c>.
/// </summary>
public sealed class RecorderDetailResponse
{
    /// <summary>
    /// Recorder fields default to empty strings rather than null, so only AuthorisedLecternIp can
    /// be absent.
    /// </summary>
    public Guid RecorderId { get; init; }
    public string RecorderName { get; init; } = string.Empty;
    public string RoomDisplayName { get; init; } = string.Empty;
    /// <summary>Null when not configured.</summary>
    public string? AuthorisedLecternIp { get; init; }
    public bool HasCamera { get; init; }
    public bool HasAudio { get; init; }
}

/// <summary>
/// Response from the resolver endpoint that encodes its routing
/// semantics. In centre=null mode all four branches may fire;
/// in centre=X mode only Ok and NotFound are possible.
/// </summary>
public sealed class RecorderResolverResponse
{
    /// <summary>Null when Outcome is not Ok.</summary>
    public Guid? RecorderId { get; init; }
    /// <summary>Populated only when Outcome is Ok.</summary>
    public string? RecorderName { get; init; }
    /// <summary>"Ok" | "NotFound" | "Ambiguous" | "NotInCentre"</summary>
    public string Outcome { get; init; } = string.Empty;
    /// <summary>Populated only when Outcome is Ambiguous.</summary>
    public int AmbiguousCount { get; init; }
}

// ---------------------------------------------------------------------------
// Schedule proxy — normalises Panopto SOAP schedule into a stable shape
// ---------------------------------------------------------------------------

/// <summary>
/// Response from <c>GET /api/recorders/{id}/schedule</c>.
/// One entry per booked session, sorted ascending by <see cref="RoomScheduleSession.StartUtc"/>.
/// </summary>
public sealed class RoomScheduleResponse
{
    /// <summary>Null only if the Panopto envelope omitted RecorderName.</summary>
    public string? RecorderName { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a recorder with no bookings serialises as an empty array
    /// rather than null.
    /// </summary>
    public List<RoomScheduleSession> Sessions { get; init; } = [];
}

/// <summary>One booked session from the Panopto schedule.</summary>
public sealed class RoomScheduleSession
{
    /// <summary>
    /// Times are documented as UTC; the sort order promised above is by this field.
    /// </summary>
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
    public string Title { get; init; } = string.Empty;
}
