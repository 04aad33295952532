/*
 * Filter criteria for GetEventsAsync; every property is optional and init-only, so a query is
 * fixed once built. The Panopto provider reads only location, activity and the start-time window.
 */
using System;

namespace Zallevia.Timetable.Service.Domain;

public sealed class TimetableQuery
{
    // Activity-level
    public string? ActivityName { get; init; }

    // Module-level
    public string? ModuleCode { get; init; }
    public string? ModuleName { get; init; }
    public string? ModuleCrn  { get; init; }

    // Staff
    public string? StaffName     { get; init; }
    public string? StaffUserName { get; init; }

    // Location / device
    public string? LocationName  { get; init; }
    public string? RecorderName  { get; init; }

    // Time filters – typically required
    public DateTime? StartFromUtc { get; init; }
    public DateTime? StartToUtc   { get; init; }
}
