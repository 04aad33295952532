/*
 * Stands in for the service API's HTTP transport. Each request's path and query is recorded in
 * Asked, then the call either fails as a refused connection when Down is set, or is matched
 * against fixed patterns and answered with canned JSON. Tests install it as a client's primary
 * handler, then read Asked to see what the front end called.
 */
using System.Net;
using System.Text;

namespace Zallevia.RecordNow.WebUI.Tests;

/// <summary>Answers the front end's calls to the service API the way the API answers them, or fails to connect.</summary>
public sealed class FakeApi : HttpMessageHandler
{
    public bool Down { get; set; }
    public List<string> Asked { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var url = request.RequestUri!.PathAndQuery;
        Asked.Add(url);
        // The URL is recorded before this check, so calls made while down still show up in Asked.
        if (Down) throw new HttpRequestException("connection refused");
        // Arms are tried in order, so the specific source addresses win over the general resolver
        // path. Anything unmatched gets 404 with an empty body.
        var (status, body) = url switch
        {
            _ when url.Contains("sourceIp=192.0.2.45") => (HttpStatusCode.OK,
                """{"outcome":"Resolved","recorderId":"a0000000-0000-4000-8000-00000000c105","recorderName":"C105"}"""),
            _ when url.Contains("sourceIp=192.0.2.99") => (HttpStatusCode.OK, """{"outcome":"AmbiguousMapping","ambiguousCount":2}"""),
            _ when url.Contains("sourceIp=192.0.2.98") => (HttpStatusCode.OK, """{"outcome":"SomethingNew"}"""),
            _ when url.Contains("sourceIp=192.0.2.97") => (HttpStatusCode.InternalServerError, ""),
            _ when url.StartsWith("/api/record-now/resolver") => (HttpStatusCode.OK, """{"outcome":"NotMapped"}"""),
            _ when url.EndsWith("00000000b202") => (HttpStatusCode.OK, """{"recorderId":"a0000000-0000-4000-8000-00000000b202","authorisedLecternIp":"127.0.0.1"}"""),
            _ when url.EndsWith("00000000f020") => (HttpStatusCode.OK, """{"recorderId":"a0000000-0000-4000-8000-00000000f020","authorisedLecternIp":" "}"""),
            _ => (HttpStatusCode.NotFound, ""),
        };
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}
