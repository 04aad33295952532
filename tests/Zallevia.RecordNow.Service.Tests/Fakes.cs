/*
 * Implements the clock and every dependency that RecordNowService takes in one object. A test sets
 * Now, State, Availability, Timetable and Folder, calls Service(), and reads back what the service
 * booked. Every service built by Service() shares this object, its Options instance and its Booked
 * list, so changes made between calls are seen by the calls that follow. Members these tests do
 * not use throw NotSupportedException, so a test that reaches one fails.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RemoteRecorderManagement;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Zallevia.RecordNow.Service.Domain;
using Zallevia.RecordNow.Service.Interfaces;
using Zallevia.Timetable.Service.Domain;
using Zallevia.Timetable.Service.Interfaces;

namespace Zallevia.RecordNow.Service.Tests;

/// <summary>
/// One recorder with its availability, timetable and folder answer, wired into a RecordNowService;
/// it records what the service asks Panopto to book and move.
/// </summary>
public sealed class Room : TimeProvider, IRemoteRecorderManagementService, IRoomAvailabilityService, ITimetableService, IRecordingFolderResolver
{
    /// <summary>
    /// Static, so every Room shares one default folder id and a test can compare a fallback result
    /// with Room.DefaultFolder.
    /// </summary>
    public static readonly Guid DefaultFolder = Guid.NewGuid();

    public Guid RecorderId { get; } = Guid.NewGuid();
    /// <summary>
    /// The service gets this object as its TimeProvider and GetUtcNow returns Now, so setting Now
    /// moves the service's clock.
    /// </summary>
    public DateTime Now { get; set; } = new(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
    public RemoteRecorderState State { get; set; } = RemoteRecorderState.Idle;
    public RoomAvailabilityResult Availability { get; set; } = new() { Decision = AvailabilityDecision.Available };
    public List<TimetableEvent> Timetable { get; } = [];
    public FolderResolutionResult Folder { get; set; } = FolderResolutionResult.Resolved(Guid.NewGuid(), "Personal");
    /// <summary>
    /// ScheduleRecordingAsync adds an entry with a fresh session id and the chosen folder.
    /// UpdateRecordingTimeAsync adds the session's new times with Guid.Empty as the folder. A test
    /// can therefore count bookings and updates together and read the latest one as Booked[^1].
    /// </summary>
    public List<(Guid? Session, DateTime Start, DateTime End, Guid Folder)> Booked { get; } = [];
    /// <summary>
    /// Options.Create wraps this instance rather than a copy, so changes made to Options reach the
    /// services built from it.
    /// </summary>
    public RecordNowOptions Options { get; } = new() { DefaultFolderId = DefaultFolder };

    /// <summary>
    /// Passes this object for the recorder, availability, timetable and folder dependencies, and
    /// again as the TimeProvider.
    /// </summary>
    public RecordNowService Service() => new(this, this, this, this, Microsoft.Extensions.Options.Options.Create(Options),
        NullLogger<RecordNowService>.Instance, this);

    /// <summary>
    /// Builds a start for this room's recorder, with room code B202 and a fixed user id.
    /// allowShorter defaults to true, so a partial slot is accepted unless a test passes false.
    /// </summary>
    public StartCommand Command(TimeSpan duration, bool allowShorter = true) => new()
    {
        RecorderId = RecorderId, RoomCode = "B202", UserId = "jdoe", RequestedDuration = duration,
        AllowShorterIfLimitedBySchedule = allowShorter,
    };

    /// <summary>
    /// Builds a 50-minute event that starts fromNowMinutes after the current Now. With Now at T,
    /// Event("Lesson", 4, ...) runs from T+4min to T+54min.
    /// </summary>
    public TimetableEvent Event(string name, int fromNowMinutes, RecordingProvision provision)
        => new(name, "PH101", "Physics", "", "", "", Now.AddMinutes(fromNowMinutes), Now.AddMinutes(fromNowMinutes + 50), "B202", "", provision);

    public override DateTimeOffset GetUtcNow() => Now;

    /// <summary>
    /// Only this room's own id resolves; any other id returns null, the same as an unknown
    /// recorder. The recorder reports whatever State the test last set.
    /// </summary>
    public RemoteRecorder? GetRemoteRecorderById(Guid recorderId)
        => recorderId == RecorderId ? new RemoteRecorder { Id = recorderId, Name = "B202 Lectern", State = State } : null;

    public Task<SchedulingResult> ScheduleRecordingAsync(string title, Guid folderId, bool isBroadcast, DateTime scheduleStart,
        DateTime scheduleEnd, RecorderSettings[] recorderSettings, bool allowOverwriteExisting, CancellationToken ct = default)
    {
        // Always succeeds with a new session id, which the service then treats as the session.
        var id = Guid.NewGuid();
        Booked.Add((id, scheduleStart, scheduleEnd, folderId));
        return Task.FromResult(new SchedulingResult(true, id, null));
    }

    public Task<SchedulingResult> UpdateRecordingTimeAsync(Guid sessionId, DateTime startUtc, DateTime endUtc, CancellationToken ct = default)
    {
        Booked.Add((sessionId, startUtc, endUtc, Guid.Empty));
        return Task.FromResult(new SchedulingResult(true, sessionId, null));
    }

    /// <summary>
    /// These answers ignore their arguments and return whatever the test last set.
    /// </summary>
    public Task<RoomAvailabilityResult> GetAvailabilityAsync(string recorderName, DateTime nowUtc, TimeSpan requestedDuration, CancellationToken ct = default)
        => Task.FromResult(Availability);

    public Task<IReadOnlyList<TimetableEvent>> GetEventsForRoomAsync(string roomCode, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<TimetableEvent>>(Timetable);

    public Task<FolderResolutionResult> ResolveTargetFolderAsync(string? userIdentifier, CancellationToken ct = default)
        => Task.FromResult(Folder);

    public Guid[] GetSessionsByRecorderName(string recorderName) => throw new NotSupportedException();
    public Task<IReadOnlyList<RecorderInfo>> ListAllRecordersAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<TimetableEvent>> GetEventsAsync(TimetableQuery query, CancellationToken ct = default) => throw new NotSupportedException();
}
