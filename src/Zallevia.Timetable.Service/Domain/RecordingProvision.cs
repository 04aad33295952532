/*
 * Names the recording provision levels an event can carry; numbering skips 1.
 */
namespace Zallevia.Timetable.Service.Domain;

public enum RecordingProvision
{
    Unknown = 0,
    Optional = 2,
    Recommended = 3,
    Required = 4,
    RootVideo = 5,
    Lesson = 6,
    Both = 7
}
