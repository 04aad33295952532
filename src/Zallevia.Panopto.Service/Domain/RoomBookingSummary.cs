namespace Zallevia.Panopto.Service.Domain;

/// <summary>One booked session on a recorder, as the availability answer shows it.</summary>
public sealed class RoomBookingSummary
{
    public DateTime StartUtc { get; init; }

    public DateTime EndUtc { get; init; }

    public string? Description { get; init; }
}
