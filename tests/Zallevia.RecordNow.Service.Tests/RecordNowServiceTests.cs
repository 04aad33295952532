/*
 * Checks how RecordNowService turns availability, recorder state, folder resolution and timetable
 * bookings into a start window, a shortened end or a refusal. Room fixes the clock and every
 * answer. Tests change Room's properties between calls to the same service, so each assertion
 * depends on the answers set just before it. RecordingAsync prepares a session already running for
 * the polling tests. The last test carries a session across services through the tracker file.
 */
using RemoteRecorderManagement;
using Zallevia.Panopto.Service.Domain;
using Zallevia.RecordNow.Service.Domain;
using Zallevia.Timetable.Service.Domain;

namespace Zallevia.RecordNow.Service.Tests;

/// <summary>The rules RecordNowService starts, watches and stops a recording by.</summary>
public class RecordNowServiceTests
{
    /// <summary>
    /// With a full slot and a requested length of zero, the window starts 8 seconds after now and
    /// lasts one hour. Starting at T, it runs from T+8s to T+8s+1h.
    /// </summary>
    [Fact]
    public async Task The_window_runs_from_the_start_offset_and_a_partial_slot_ends_a_buffer_before_the_next_booking()
    {
        var room = new Room();
        var service = room.Service();

        var full = await service.StartAsync(room.Command(TimeSpan.Zero));
        Assert.Equal((room.Now.AddSeconds(8), room.Now.AddSeconds(8).AddHours(1)), (full.StartTimeUtc, full.EndTimeUtc));

        // Asking for 60 minutes when the slot ends at T+40min ends the recording five minutes
        // early, at T+35min, and marks it as clipped.
        room.Availability = new() { Decision = AvailabilityDecision.AvailableForPartialTime, SlotEndUtc = room.Now.AddMinutes(40) };
        var partial = await service.StartAsync(room.Command(TimeSpan.FromMinutes(60)));
        Assert.Equal((true, true, room.Now.AddMinutes(35)), (partial.CanStart, partial.IsClippedToNextBooking, partial.EndTimeUtc));

        // The start is refused once shorter is disallowed. With the slot ending at T+9min, the
        // clipped end would be T+4min, and that start is refused even though shorter is allowed.
        var declined = await service.StartAsync(room.Command(TimeSpan.FromMinutes(60), allowShorter: false));
        room.Availability = new() { Decision = AvailabilityDecision.AvailableForPartialTime, SlotEndUtc = room.Now.AddMinutes(9) };
        var tooShort = await service.StartAsync(room.Command(TimeSpan.FromMinutes(60)));
        Assert.All([declined, tooShort], r => Assert.Equal(StartFailureReason.RoomUnavailable, r.FailureReason));
        // Only the full and the partial starts booked anything; the refusals booked nothing.
        Assert.Equal(2, room.Booked.Count);

        // The slot still ends at T+9min, yet the reason is RecorderNotReady. So a faulted recorder
        // is reported before the room check.
        room.State = RemoteRecorderState.Faulted;
        Assert.Equal(StartFailureReason.RecorderNotReady, (await service.StartAsync(room.Command(TimeSpan.FromMinutes(5)))).FailureReason);
    }

    [Fact]
    public async Task A_missing_personal_folder_falls_back_to_the_default_and_a_configuration_error_does_not()
    {
        // PersonalFolderNotFound is not a failure: the start goes into Room.DefaultFolder.
        var room = new Room { Folder = FolderResolutionResult.PersonalFolderNotFound("jdoe") };
        var service = room.Service();

        Assert.Equal(Room.DefaultFolder, (await service.StartAsync(room.Command(TimeSpan.FromMinutes(5)))).FolderId);

        // A ConfigurationError fails the start instead of falling back to the default.
        room.Folder = FolderResolutionResult.ConfigurationError("bad template");
        Assert.Equal(StartFailureReason.FolderNotFound, (await service.StartAsync(room.Command(TimeSpan.FromMinutes(5)))).FailureReason);

        // UserIdentityMissing also fails when no default folder is configured, that is when
        // DefaultFolderId is Guid.Empty.
        room.Folder = FolderResolutionResult.UserIdentityMissing();
        room.Options.DefaultFolderId = Guid.Empty;
        Assert.Equal(StartFailureReason.FolderNotFound, (await room.Service().StartAsync(room.Command(TimeSpan.FromMinutes(5)))).FailureReason);
    }

    /// <summary>A recording started for the given length, a minute in, with the recorder recording.</summary>
    private static async Task<(Room Room, RecordNowService Service, StartResult Started)> RecordingAsync(TimeSpan length)
    {
        var room = new Room();
        var service = room.Service();
        var started = await service.StartAsync(room.Command(length));
        // Moving the clock on a minute and setting Recording makes later GetStatusAsync calls see
        // a session that is under way.
        room.Now = room.Now.AddMinutes(1);
        room.State = RemoteRecorderState.Recording;
        return (room, service, started);
    }

    /// <summary>
    /// The session starts at T for 90 minutes and is polled at T+1min. An Optional event at T+21min
    /// changes nothing. A Lesson at T+31min moves the expected end to T+26min, five minutes before
    /// the lesson, with a warning naming it. A Both event at T+3min would clip further, yet the end
    /// stays put and Booked holds only the start and one update.
    /// </summary>
    [Fact]
    public async Task A_blocking_booking_that_appears_while_recording_shortens_it_once_and_others_are_ignored()
    {
        var (room, service, started) = await RecordingAsync(TimeSpan.FromMinutes(90));
        room.Timetable.Add(room.Event("Drop-in", 20, RecordingProvision.Optional));

        var untouched = await service.GetStatusAsync(started.SessionId!.Value);
        Assert.Equal((RecordNowState.Recording, started.EndTimeUtc, (string?)null), (untouched.State, untouched.ExpectedEndUtc, untouched.ConflictWarning));

        room.Timetable.Add(room.Event("Physics tutorial", 30, RecordingProvision.Lesson));
        var shortened = await service.GetStatusAsync(started.SessionId.Value);
        Assert.Equal(room.Now.AddMinutes(25), shortened.ExpectedEndUtc);
        Assert.Contains("Physics tutorial", shortened.ConflictWarning);

        room.Timetable.Add(room.Event("Earlier lesson", 2, RecordingProvision.Both));
        Assert.Equal(room.Now.AddMinutes(25), (await service.GetStatusAsync(started.SessionId.Value)).ExpectedEndUtc);
        Assert.Equal(2, room.Booked.Count);
    }

    /// <summary>
    /// The session starts at T and is polled at T+1min. A RootVideo lesson at T+5min lies inside
    /// the five-minute buffer, where ending five minutes before it would give the current time. The
    /// end is set 3 seconds from now instead.
    /// </summary>
    [Fact]
    public async Task A_booking_inside_the_buffer_ends_the_recording_three_seconds_from_now()
    {
        var (room, service, started) = await RecordingAsync(TimeSpan.FromMinutes(60));
        room.Timetable.Add(room.Event("Lesson", 4, RecordingProvision.RootVideo));

        Assert.Equal(room.Now.AddSeconds(3), (await service.GetStatusAsync(started.SessionId!.Value)).ExpectedEndUtc);
    }

    [Fact]
    public async Task A_recording_in_the_tracker_file_can_be_stopped_by_a_service_started_after_it()
    {
        // The first service writes the session to tracker.json. ForgetForTest drops the service's
        // in-memory record of it, so the second service has to learn of the session from the
        // copied file at the new path.
        var folder = Directory.CreateTempSubdirectory();
        var room = new Room();
        room.Options.TrackerFile = Path.Combine(folder.FullName, "tracker.json");
        var started = await room.Service().StartAsync(room.Command(TimeSpan.FromMinutes(30)));
        var sessionId = started.SessionId!.Value;

        RecordNowService.ForgetForTest(sessionId);
        room.Options.TrackerFile = Path.Combine(folder.FullName, "after-restart.json");
        File.Copy(Path.Combine(folder.FullName, "tracker.json"), room.Options.TrackerFile);
        var afterRestart = room.Service();

        // Stopping rewrites the booking: it keeps the original start and ends 11 seconds after
        // now. A second stop of the same session fails.
        Assert.True((await afterRestart.StopAsync(sessionId)).Success);
        Assert.Equal((sessionId, started.StartTimeUtc!.Value, room.Now.AddSeconds(11)), (room.Booked[^1].Session, room.Booked[^1].Start, room.Booked[^1].End));
        Assert.False((await afterRestart.StopAsync(sessionId)).Success);
    }
}
