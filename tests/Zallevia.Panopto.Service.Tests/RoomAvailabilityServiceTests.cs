/*
 * Drives RoomAvailabilityService over a single in-memory recorder schedule at a fixed UTC time.
 * Availability turns each (minutes from now, length) pair into a Session and gives the same
 * Schedule object to the service as both its recorder and its session wrapper. The service lists
 * the recorder's session ids, reads each session and tests overlaps through Schedule; any other
 * wrapper call throws NotSupportedException, so these tests also show it needs nothing else.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RemoteRecorderManagement;
using SessionManagement;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service.Tests;

/// <summary>RoomAvailabilityService's decision from the sessions booked on a recorder.</summary>
public class RoomAvailabilityServiceTests
{
    /// <summary>
    /// Fixed UTC time so every booking offset is exact in minutes.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Offsets are minutes from Now and may be negative for a booking already under way; lengths
    /// are converted to the seconds Session.Duration holds.
    /// </summary>
    private static Task<RoomAvailabilityResult> Availability(TimeSpan requested, params (int FromNowMinutes, int Minutes)[] bookings)
    {
        var schedule = new Schedule(bookings.Select(b => new Session
        {
            Id = Guid.NewGuid(),
            Name = $"Lecture at +{b.FromNowMinutes}",
            StartTime = Now.AddMinutes(b.FromNowMinutes),
            Duration = b.Minutes * 60,
        }).ToList());
        // Default RecordNowOptions supply the minimum slot length the service applies.
        var service = new RoomAvailabilityService(schedule, schedule,
            Options.Create(new RecordNowOptions()), NullLogger<RoomAvailabilityService>.Instance);
        // The recorder name is passed on to GetSessionsByRecorderName, which ignores it.
        return service.GetAvailabilityAsync("B202 Lectern", Now, requested);
    }

    [Fact]
    public async Task A_free_recorder_is_available_for_the_whole_request()
    {
        var result = await Availability(TimeSpan.FromMinutes(60), (300, 60));

        Assert.Equal(AvailabilityDecision.Available, result.Decision);
        // The next booking starts 300 minutes out, well after the 60 minutes asked for, so the
        // whole hour is granted and the slot ends at Now plus 60.
        Assert.Equal((TimeSpan.FromMinutes(60), Now.AddMinutes(60)), (result.AvailableDuration, result.SlotEndUtc));
        // The booking that does not block is still reported as the next one.
        Assert.Equal(Now.AddMinutes(300), result.NextBooking!.StartUtc);
    }

    [Fact]
    public async Task A_booking_before_the_requested_end_leaves_a_partial_slot()
    {
        var result = await Availability(TimeSpan.FromMinutes(60), (40, 60));

        Assert.Equal(AvailabilityDecision.AvailableForPartialTime, result.Decision);
        // A booking 40 minutes out cuts a 60-minute request down to 40, and the slot ends where
        // that booking starts.
        Assert.Equal((TimeSpan.FromMinutes(40), Now.AddMinutes(40)), (result.AvailableDuration, result.SlotEndUtc));
    }

    [Fact]
    public async Task A_booking_under_way_or_a_gap_under_the_minimum_makes_the_recorder_unavailable()
    {
        // The booking began 10 minutes ago and runs 30, so it covers Now.
        var booked = await Availability(TimeSpan.FromMinutes(60), (-10, 30));
        Assert.Equal(AvailabilityDecision.NotAvailable, booked.Decision);
        // The negative offset renders as "+-10" through the name's interpolation, and that name is
        // reported as the blocking booking's description.
        Assert.Equal("Lecture at +-10", booked.BlockingBooking!.Description);

        // A 2-minute request with the next booking 3 minutes away leaves at most 2 minutes, which
        // falls under the default minimum, so nothing is granted.
        var tooShort = await Availability(TimeSpan.FromMinutes(2), (3, 30));
        Assert.Equal((AvailabilityDecision.NotAvailable, TimeSpan.Zero), (tooShort.Decision, tooShort.AvailableDuration));
    }

    /// <summary>One recorder's booked sessions, served through both wrapper interfaces.</summary>
    private sealed class Schedule(List<Session> sessions) : IRemoteRecorderManagementService, ISessionManagementService
    {
        /// <summary>
        /// Every session is returned whatever recorder name is asked for, since the schedule holds
        /// one recorder's bookings.
        /// </summary>
        public Guid[] GetSessionsByRecorderName(string recorderName) => sessions.Select(s => s.Id).ToArray();
        public Session[] GetSessionById(Guid sessionId) => sessions.Where(s => s.Id == sessionId).ToArray();
        /// <summary>
        /// Two ranges overlap only when each starts before the other ends, so a booking that starts
        /// exactly when another ends does not overlap it.
        /// </summary>
        public bool IsOverlap(DateTime a, DateTime b, DateTime c, DateTime d) => a < d && c < b;

        /// <summary>
        /// Each member from here down throws, so a test fails loudly if the service calls anything
        /// beyond the three members above.
        /// </summary>
        public RemoteRecorder? GetRemoteRecorderById(Guid recorderId) => throw new NotSupportedException();
        public Task<IReadOnlyList<RecorderInfo>> ListAllRecordersAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SchedulingResult> ScheduleRecordingAsync(string title, Guid folderId, bool isBroadcast, DateTime scheduleStart,
            DateTime scheduleEnd, RecorderSettings[] recorderSettings, bool allowOverwriteExisting, CancellationToken ct = default)
            => throw new NotSupportedException();
        public Task<SchedulingResult> UpdateRecordingTimeAsync(Guid sessionId, DateTime startUtc, DateTime endUtc, CancellationToken ct = default)
            => throw new NotSupportedException();
        public Session[] GetSessionsInDateRange(DateTime fromUtc, DateTime toUtc) => throw new NotSupportedException();
        public Folder? GetPersonalFolder() => throw new NotSupportedException();
        public Folder[] GetCreatorFolders(int maxResults) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
