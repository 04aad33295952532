/*
 * Exercises the API's lookup, health, authentication and Pearl endpoints through one ApiFixture
 * shared by the class, so StandIns and the API start once for all these tests. Most tests call
 * Client for a keyed HttpClient and read JSON with Json. Settings changes go through fixture.With,
 * which builds a separate host and leaves the shared one untouched.
 */
using System.Net;
using static Zallevia.RecordNow.Api.Tests.ApiFixture;

namespace Zallevia.RecordNow.Api.Tests;

/// <summary>The API's lookups, health, authentication and Pearl pass-through, against the stand-ins.</summary>
public class LookupEndpointTests(ApiFixture fixture) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Recorder_details_come_from_the_recorder_and_its_devices()
    {
        // The shared API with the valid key.
        var client = Client(fixture.Api);

        var b202 = await Json(await client.GetAsync($"/api/record-now/recorder/{B202}"));
        // B202 reports an authorised lectern address and both camera and audio devices.
        Assert.Equal(("127.0.0.1", true, true), (b202.GetProperty("authorisedLecternIp").GetString(),
            b202.GetProperty("hasCamera").GetBoolean(), b202.GetProperty("hasAudio").GetBoolean()));
        Assert.False((await Json(await client.GetAsync($"/api/record-now/recorder/{F020}"))).GetProperty("hasCamera").GetBoolean());
        // An empty Guid is refused as a bad request, while an unknown Guid is looked up and not
        // found.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/record-now/recorder/{Guid.Empty}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/record-now/recorder/{Guid.NewGuid()}")).StatusCode);
    }

    /// <summary>
    /// Rows give the source address, whether mapping is enforced, the expected outcome and the
    /// recorder id expected back.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true, "Resolved", B202)]
    [InlineData("10.9.9.9", true, "NotMapped", null)]
    [InlineData("10.9.9.9", false, "DefaultRecorder", B202)]
    public async Task The_resolver_maps_a_lectern_address_or_falls_back_to_the_default(string ip, bool enforce, string outcome, string? recorder)
    {
        var answer = await Json(await Client(fixture.Api).GetAsync($"/api/record-now/resolver?sourceIp={ip}&enforce={enforce}"));

        // An unmapped address gives NotMapped and no recorder when enforced, and falls back to
        // B202 as the default recorder otherwise.
        Assert.Equal((outcome, recorder), (answer.GetProperty("outcome").GetString(), answer.GetProperty("recorderId").GetString()));
    }

    /// <summary>
    /// Each of these StandIns recorders is booked so as to yield one status.
    /// </summary>
    [Theory]
    [InlineData(B202, "OK")]
    [InlineData(C105, "Partial")]
    [InlineData(D001, "Busy")]
    [InlineData(E310, "Unavailable")]
    public async Task Availability_reads_the_recorders_bookings(string recorder, string status)
        => Assert.Equal(status, (await Json(await Client(fixture.Api).GetAsync($"/api/panopto/availability?recorderId={recorder}"))).GetProperty("status").GetString());

    [Fact]
    public async Task The_probe_tells_a_working_account_from_a_refused_one()
    {
        // The working account sees five recorders.
        Assert.Equal(5, (await Json(await Client(fixture.Api).GetAsync("/api/panopto/probe"))).GetProperty("recorder_count").GetInt32());
        // A host with the wrong Panopto password reports the SOAP fault in the body instead of
        // failing the request.
        var refused = await Json(await Client(fixture.With(("Panopto:Password", "wrong"))).GetAsync("/api/panopto/probe"));
        Assert.Equal(("fault", "FaultException"), (refused.GetProperty("status").GetString(), refused.GetProperty("error_type").GetString()));
    }

    [Fact]
    public async Task Timetable_events_come_from_the_custom_api_or_from_panopto()
    {
        var custom = await Json(await Client(fixture.Api).GetAsync("/api/timetable/events?roomCode=B202"));
        // The custom timetable API returns two B202 events with these provision values.
        Assert.Equal([2, 6], custom.EnumerateArray().Select(e => e.GetProperty("recordingProvision").GetInt32()));

        // Switching the provider to Panopto reads D001's timetable from there instead.
        var panopto = await Json(await Client(fixture.With(("Timetable:Provider", "Panopto"))).GetAsync("/api/timetable/events?roomCode=D001"));
        Assert.Equal("CH201", Assert.Single(panopto.EnumerateArray()).GetProperty("moduleCode").GetString());
    }

    [Fact]
    public async Task Health_is_open_swagger_is_served_and_everything_else_needs_the_key()
    {
        // Health and the Swagger document answer without any key.
        Assert.Equal("Healthy", (await Json(await Client(fixture.Api, key: null).GetAsync("/health"))).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.OK, (await Client(fixture.Api, key: null).GetAsync("/swagger/v1/swagger.json")).StatusCode);

        var missing = await Client(fixture.Api, key: null).GetAsync($"/api/record-now/recorder/{B202}");
        var wrong = await Client(fixture.Api, key: "not-the-key").GetAsync($"/api/record-now/recorder/{B202}");
        // A missing key and a wrong key are both 401.
        Assert.Equal((HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized), (missing.StatusCode, wrong.StatusCode));
        Assert.Equal("API key is invalid.", (await Json(wrong)).GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Pearl_calls_pass_through_the_gateway()
    {
        var client = Client(fixture.Api);

        // Status, events and control calls are passed to StandIns through the configured gateway.
        Assert.Equal("evt-b202-1", (await Json(await client.GetAsync("/api/pearl/pearl-b202/status"))).GetProperty("currentEventId").GetString());
        Assert.Equal(2, (await Json(await client.GetAsync("/api/pearl/pearl-b202/events"))).GetArrayLength());
        // This pause changes state held by StandIns, which the fixture shares with the class's
        // other tests.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/pearl/pearl-b202/events/evt-b202-1/pause", null)).StatusCode);
        // The next status reads Paused, so the pause reached the gateway.
        Assert.Equal("Paused", (await Json(await client.GetAsync("/api/pearl/pearl-b202/status"))).GetProperty("state").GetString());
        // Pausing again is refused by the gateway, and the API answers 502 Bad Gateway.
        Assert.Equal(HttpStatusCode.BadGateway, (await client.PostAsync("/api/pearl/pearl-b202/events/evt-b202-1/pause", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/pearl/pearl-b202/events/evt-b202-1/resume", null)).StatusCode);
    }
}
