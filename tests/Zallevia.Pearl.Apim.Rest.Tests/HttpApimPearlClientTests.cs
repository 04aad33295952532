/*
 * Tests HttpApimPearlClient against Gateway, a handler that records every request and answers from
 * a queue filled in advance. Each test queues replies in the order the client will send requests,
 * then checks both what the client returned and what it sent. Client builds the client with an
 * API-key default, placeholder paths in differing case and one endpoint holding a placeholder the
 * client cannot fill.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Zallevia.Pearl.Apim.Rest.Tests;

/// <summary>How HttpApimPearlClient builds its URLs, authenticates and reads the gateway's answers.</summary>
public class HttpApimPearlClientTests
{
    /// <summary>
    /// One Gateway per test instance; xUnit makes a new instance for each test, so queued answers
    /// and recorded requests never carry across tests.
    /// </summary>
    private readonly Gateway _gateway = new();

    /// <summary>
    /// The auth mode carries surrounding spaces, which the client has to trim to recognise it. The
    /// base URL keeps its own path segment and each endpoint path starts with '/'.
    /// </summary>
    private HttpApimPearlClient Client(PearlAuthOptions? auth = null) => new(
        new HttpClient(_gateway),
        Options.Create(new PearlGatewayOptions
        {
            Enabled = true,
            BaseUrl = "https://gateway.example/recorders/",
            Authentication = auth ?? new PearlAuthOptions { Mode = " ApiKey ", ApiKey = "k-1" },
            Endpoints = new PearlEndpointCollection
            {
                Status = new() { Method = "GET", Path = "/devices/{DeviceAddress}/status" },
                ListEvents = new() { Method = "GET", Path = "/devices/{deviceAddress}/events" },
                Pause = new() { Method = "POST", Path = "/devices/{deviceAddress}/events/{eventId}/pause" },
                Resume = new() { Method = "PUT", Path = "/devices/{deviceAddress}/{unknown}/resume" },
            },
        }),
        NullLogger<HttpApimPearlClient>.Instance);

    [Fact]
    public async Task Status_fills_the_path_escaped_and_sends_the_api_key()
    {
        // The recording flag is spelled IsRecording here, so JSON property names are matched
        // without regard to case.
        _gateway.Reply(HttpStatusCode.OK, """{"state":"Recording","IsRecording":true,"currentEventId":"e7"}""");

        var status = await Client().GetStatusAsync("10.0.0.5/x");

        var sent = _gateway.Requests.Single();
        // The slash in the device address is escaped to %2F, so it stays one path segment, and
        // {DeviceAddress} was filled although other paths spell it {deviceAddress}.
        Assert.Equal("https://gateway.example/recorders/devices/10.0.0.5%2Fx/status", sent.Uri);
        // The API-key mode sends the key in the API Management subscription header.
        Assert.Equal("k-1", sent.Headers["Ocp-Apim-Subscription-Key"]);
        // The last value is the HTTP status code the status was read from.
        Assert.Equal(new PearlDeviceStatus("10.0.0.5/x", "Recording", true, "e7", 200), status);
    }

    [Fact]
    public async Task An_unfilled_placeholder_is_refused_before_sending()
    {
        // Resume's path holds {unknown}, which nothing fills; the call throws and no request
        // reaches the gateway.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Client().ResumeAsync("d1", "e1"));
        Assert.Empty(_gateway.Requests);
    }

    [Fact]
    public async Task OAuth_fetches_one_token_and_reuses_it_until_it_expires()
    {
        // TenantId contains a space, to check it is escaped when filled into the token URL.
        var auth = new PearlAuthOptions
        {
            Mode = "oauthClientCredentials",
            TenantId = "t 1",
            ClientId = "c",
            ClientSecret = "s",
            Scope = "api://pearl/.default",
            TokenUrl = "https://login.example/{tenantId}/token",
        };
        // Answers are used in request order: the token request first, then the two API calls.
        _gateway.Reply(HttpStatusCode.OK, """{"access_token":"tok-1","expires_in":3600}""");
        _gateway.Reply(HttpStatusCode.OK, """{"events":[{"eventId":"e1","title":null,"status":"live"}]}""");
        // An empty object is enough for the status call, which only needs a bearer header here.
        _gateway.Reply(HttpStatusCode.OK, "{}");
        var client = Client(auth);

        var events = await client.ListEventsAsync("d1");
        await client.GetStatusAsync("d1");

        // A null title comes back as an empty string.
        Assert.Equal(new PearlRecorderEvent("e1", "", "live", null, null), Assert.Single(events));
        // The tenant placeholder was filled and its space escaped to %20.
        Assert.Equal("https://login.example/t%201/token", _gateway.Requests[0].Uri);
        Assert.Contains("grant_type=client_credentials", _gateway.Requests[0].Body);
        // Both API calls carry the same token, and only three requests in all means no second
        // token was fetched within its 3600-second life.
        Assert.All(_gateway.Requests.Skip(1), r => Assert.Equal("Bearer tok-1", r.Headers["Authorization"]));
        Assert.Equal(3, _gateway.Requests.Count);
    }

    [Fact]
    public async Task Failed_and_unreadable_answers_become_results_not_exceptions()
    {
        // The replies below are consumed one per call, in the same order as the asserts.
        var client = Client();
        _gateway.Reply(HttpStatusCode.NotFound, "gone");
        _gateway.Reply(HttpStatusCode.OK, "not json");
        _gateway.Reply(HttpStatusCode.OK, "<html>");
        _gateway.Reply(HttpStatusCode.OK, """{"success":false,"message":"Busy","errorCode":"E42"}""");
        _gateway.Reply(HttpStatusCode.OK, "");
        _gateway.Reply(HttpStatusCode.ServiceUnavailable, "");
        _gateway.Fail(new HttpRequestException("refused"));

        // A 404 is reported as state Error with the code, not thrown.
        Assert.Equal(("Error", 404), Read(await client.GetStatusAsync("d1")));
        // A 200 whose body is not JSON gives state ParseError.
        Assert.Equal(("ParseError", 200), Read(await client.GetStatusAsync("d1")));
        // An unreadable event list comes back empty.
        Assert.Empty(await client.ListEventsAsync("d1"));
        // A 200 whose JSON says success false becomes a failed result that keeps the message and
        // error code.
        Assert.Equal(new PearlControlResult(false, "d1", "error", "Busy", "E42", null, 200), await client.PauseAsync("d1", "e1"));
        // An empty body on a 200 counts as success.
        Assert.Equal(PearlControlResult.Ok("d1"), await client.PauseAsync("d1", "e1"));
        var unavailable = await client.PauseAsync("d1", "e1");
        // A 503 fails and keeps its status code.
        Assert.Equal((false, 503), (unavailable.Success, unavailable.RawStatusCode));
        // A network exception becomes a failed result with status 0 and a fixed message.
        Assert.Equal(PearlControlResult.Fail("d1", "Pause failed: network error.", 0), await client.PauseAsync("d1", "e1"));
        // The failed request was still recorded, since Gateway records before playing back its
        // answer, and it used the configured POST.
        Assert.Equal("POST", _gateway.Requests[^1].Method);

        static (string, int) Read(PearlDeviceStatus s) => (s.State, s.RawStatusCode);
    }

    /// <summary>
    /// One recorded request: method, absolute URI, request headers with values comma-joined, and
    /// body text.
    /// </summary>
    private sealed record Sent(string Method, string Uri, Dictionary<string, string> Headers, string Body);

    /// <summary>Stands in for the gateway: records each request and plays back queued answers.</summary>
    private sealed class Gateway : HttpMessageHandler
    {
        /// <summary>
        /// Each entry makes a response or throws when played; Dequeue throws if the client sends
        /// more requests than were queued.
        /// </summary>
        private readonly Queue<Func<HttpResponseMessage>> _answers = new();
        public List<Sent> Requests { get; } = new();

        public void Reply(HttpStatusCode code, string body)
            => _answers.Enqueue(() => new HttpResponseMessage(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") });

        public void Fail(Exception ex) => _answers.Enqueue(() => throw ex);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only request headers are captured; content headers such as Content-Type live on the
            // content and are not included.
            var headers = request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value));
            // The body is read before it is recorded, so form posts such as the token request can
            // be checked.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            Requests.Add(new Sent(request.Method.Method, request.RequestUri!.AbsoluteUri, headers, body));
            return _answers.Dequeue()();
        }
    }
}
