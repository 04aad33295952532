namespace Zallevia.Panopto.Service.Domain;

/// <summary>What came of booking or moving a recording; LogLine says why it failed.</summary>
public sealed record SchedulingResult(bool Success, Guid SessionId, string? LogLine);
