/*
 * Drives the recording endpoints over HTTP against the shared ApiFixture, whose recorders F020,
 * D001, C105 and B202 each answer a start in their own way. The helpers Client, Start and Json
 * come from that fixture. Both classes take the fixture through IClassFixture, so every test in a
 * class shares one running API and its bookings, which is why each test stops the sessions it
 * starts.
 */
using System.Net;
using System.Net.Http.Json;
using static Zallevia.RecordNow.Api.Tests.ApiFixture;

namespace Zallevia.RecordNow.Api.Tests;

/// <summary>Start, status, active and stop through the API, against the stand-ins.</summary>
public class RecordingEndpointTests(ApiFixture fixture) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Walks one session on F020 from start to stop. The sessionId from the start reply is the key
    /// for the later status and stop calls.
    /// </summary>
    [Fact]
    public async Task A_free_recorder_starts_records_is_found_again_and_stops()
    {
        var client = Client(fixture.Api);

        var started = await Start(client, new { recorderId = F020, roomCode = "F020", userId = "jdoe", requestedDuration = "00:10:00" });
        Assert.True(started.GetProperty("canStart").GetBoolean(), started.ToString());
        var session = started.GetProperty("sessionId").GetString();
        // The booked session's title carries the user id in parentheses, so finding it in the room
        // schedule shows the start reached scheduling with that user.
        var schedule = await Json(await client.GetAsync($"/api/panopto/room-schedule?recorderId={F020}"));
        Assert.Contains(schedule.GetProperty("sessions").EnumerateArray(), s => s.GetProperty("title").GetString()!.Contains("(jdoe)"));

        var status = await Json(await client.GetAsync($"/api/record-now/status/{session}"));
        Assert.Equal(3, status.GetProperty("state").GetInt32()); // Recording
        // The active lookup goes by recorder rather than by session, and must return the same id
        // that the start gave.
        var active = await Json(await client.GetAsync($"/api/record-now/active?recorderId={F020}"));
        Assert.Equal(session, active.GetProperty("sessionId").GetString());

        var stopped = await Json(await client.PostAsync($"/api/record-now/stop/{session}", null));
        Assert.True(stopped.GetProperty("success").GetBoolean());
        // After a successful stop, the same status call reports state 0 instead of 3.
        Assert.Equal(0, (await Json(await client.GetAsync($"/api/record-now/status/{session}"))).GetProperty("state").GetInt32());
    }

    [Fact]
    public async Task Each_refused_start_gives_its_own_answer()
    {
        var client = Client(fixture.Api);

        // Refusals come back in two ways. A body with no recorderId gets a start result with
        // failureReason 2. A well-formed recorder id that the fixture does not know is refused
        // with 403 and the reason text "recorder-not-found".
        Assert.Equal(2, (await Start(client, new { roomCode = "F020" })).GetProperty("failureReason").GetInt32()); // RecorderNotFound
        var unknown = await client.PostAsJsonAsync("/api/record-now/start", new { recorderId = Guid.NewGuid() });
        Assert.Equal((HttpStatusCode.Forbidden, "recorder-not-found"), (unknown.StatusCode, (await Json(unknown)).GetProperty("reason").GetString()));
        Assert.Equal(1, (await Start(client, new { recorderId = D001, roomCode = "D001" })).GetProperty("failureReason").GetInt32()); // RoomUnavailable

        // C105 is not refused for a one-hour request when allowShorterIfLimitedBySchedule is set.
        // Instead it is clipped to end before its next booking; this start carries a
        // simulatedSourceIp.
        var shortened = await Start(client, new { recorderId = C105, roomCode = "C105", requestedDuration = "01:00:00", simulatedSourceIp = "192.0.2.45", allowShorterIfLimitedBySchedule = true });
        Assert.True(shortened.GetProperty("isClippedToNextBooking").GetBoolean(), shortened.ToString());

        var elsewhere = await client.PostAsJsonAsync("/api/record-now/start", new { recorderId = B202, simulatedSourceIp = "10.1.1.1" });
        Assert.Equal((HttpStatusCode.Forbidden, "lectern-pc"), (elsewhere.StatusCode, (await Json(elsewhere)).GetProperty("reason").GetString()));
    }

    [Fact]
    public async Task A_late_timetable_booking_shortens_a_running_recording_on_the_next_poll()
    {
        var client = Client(fixture.Api);

        // B202's timetable in the fixture holds "Physics tutorial (late booking)" inside the 55
        // minutes asked for. The start still succeeds, and the first status poll names the
        // conflict and gives an expected end earlier than the endTimeUtc the start returned.
        var started = await Start(client, new { recorderId = B202, roomCode = "B202", requestedDuration = "00:55:00", simulatedSourceIp = "127.0.0.1" });
        Assert.True(started.GetProperty("canStart").GetBoolean(), started.ToString());
        var status = await Json(await client.GetAsync($"/api/record-now/status/{started.GetProperty("sessionId")}"));

        Assert.Contains("Physics tutorial (late booking)", status.GetProperty("conflictWarning").GetString());
        Assert.True(status.GetProperty("expectedEndUtc").GetDateTime() < started.GetProperty("endTimeUtc").GetDateTime());
        // Stopping frees B202 for the other tests that share this fixture.
        await client.PostAsync($"/api/record-now/stop/{started.GetProperty("sessionId")}", null);
    }
}

/// <summary>The personal folder setting, with a stand-in of its own so its bookings meet no others.</summary>
public class PersonalFolderTests(ApiFixture fixture) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task With_personal_folders_a_known_user_records_into_their_folder_and_an_unknown_one_into_the_default()
    {
        // Client wraps the API that fixture.With returns with RecordNow:UsePersonalFolder set to
        // true.
        var client = Client(fixture.With(("RecordNow:UsePersonalFolder", "true")));

        // Each session is stopped before the next start, and both folder names are read afterwards
        // from the start replies.
        var known = await Start(client, new { recorderId = F020, roomCode = "F020", userId = "jdoe", requestedDuration = "00:05:00" });
        await client.PostAsync($"/api/record-now/stop/{known.GetProperty("sessionId")}", null);
        var unknown = await Start(client, new { recorderId = B202, roomCode = "B202", userId = "nobody", requestedDuration = "00:05:00", simulatedSourceIp = "127.0.0.1" });
        await client.PostAsync($"/api/record-now/stop/{unknown.GetProperty("sessionId")}", null);

        // A user who has a personal folder records into that folder by name. A user id with none
        // falls back to the configured default folder, named "Recording Catchall" here.
        Assert.Equal("Jane Doe", known.GetProperty("folderName").GetString());
        Assert.Equal("Recording Catchall", unknown.GetProperty("folderName").GetString());
    }
}
