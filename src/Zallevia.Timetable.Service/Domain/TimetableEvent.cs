/*
 * Positional record holding one timetable event (activity, module, staff, time window, room,
 * recorder and recording provision), compared by value as records are.
 */
using System;

namespace Zallevia.Timetable.Service.Domain;

public sealed record TimetableEvent(
    string ActivityName,
    string ModuleCode,
    string ModuleName,
    string ModuleCrn,
    string StaffName,
    string StaffUserName,
    DateTime StartUtc,
    DateTime EndUtc,
    string LocationName,
    string RecorderName,
    RecordingProvision RecordingProvision
);
