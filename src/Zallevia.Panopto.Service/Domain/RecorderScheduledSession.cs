namespace Zallevia.Panopto.Service.Domain;

/// <summary>A session booked on a recorder inside a display window, with its times in UTC.</summary>
public sealed record RecorderScheduledSession(
    Guid Id,
    string Name,
    DateTime StartUtc,
    DateTime EndUtc,
    Guid[] RecorderIds);
