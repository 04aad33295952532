/*
 * Covers four static or self-contained Panopto helpers with literal input and no network. The
 * ExternalId bag is parsed, queried, extended and written back out. The SOAP retry is given a
 * sleep delegate that records each wait, so its backoff can be checked without real delays. The
 * endpoint and certificate tests build a URI and call the validation callback directly with a
 * WebRequest.
 */
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service.Tests;

/// <summary>The rules of the small Panopto helpers: the ExternalId bag, the SOAP retry, the endpoint builder and the certificate bypass.</summary>
public class PanoptoHelpersTests
{
    [Fact]
    public void The_external_id_bag_reads_both_separators_and_writes_sorted_pairs()
    {
        // Entries are split on ';' and each key from its value on '=' or ':', with spaces trimmed.
        // The three entries with no separator, no key or no value are dropped, which leaves two.
        var bag = PanoptoExternalIdBag.Parse(" LP = 10.0.0.5 ; room:B202;broken;=x;y=");

        // The key was written as "LP" but is found as "lp", so lookup ignores case.
        Assert.True(bag.TryGet("lp", out var lp));
        Assert.Equal("10.0.0.5", lp);
        Assert.Equal(2, bag.Values.Count);

        bag.Set("Camera", "HD");
        // Output always uses ':' and ';', sorted by key (Camera, LP, room), and keeps each key's
        // original case.
        Assert.Equal("Camera:HD;LP:10.0.0.5;room:B202", bag.ToExternalIdString());
        // A key holding ':' or a value holding ';' would break the written form, so Set throws on
        // either.
        Assert.Throws<ArgumentException>(() => bag.Set("a:b", "x"));
        Assert.Throws<ArgumentException>(() => bag.Set("key", "a;b"));
    }

    [Fact]
    public void The_retry_repeats_transient_failures_with_growing_delays_and_never_a_fault()
    {
        var waits = new List<TimeSpan>();
        // The sleep delegate only appends to the list, so the retry waits are recorded and no time
        // actually passes.
        var retry = new PanoptoSoapRetry(new PanoptoSoapRetryOptions(), sleep: waits.Add);
        var calls = 0;

        Assert.Throws<EndpointNotFoundException>(() => retry.Execute<int>("List", () => { calls++; throw new EndpointNotFoundException("down"); }));
        Assert.Equal(3, calls);
        // Three attempts but only two waits, because there is no wait after the last attempt; each
        // wait is double the one before it.
        Assert.Equal([TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(1000)], waits);

        calls = 0;
        // A SOAP fault is not transient and is rethrown after the first attempt.
        Assert.Throws<FaultException>(() => retry.Execute<int>("List", () => { calls++; throw new FaultException("bad password"); }));
        Assert.Equal(1, calls);

        // calls is still 1 from the fault case, so the first attempt makes it 2 and throws a
        // TimeoutException, the retry makes it 3 and returns 42.
        Assert.Equal(42, retry.Execute("List", () => ++calls < 3 ? throw new TimeoutException() : 42));
        Assert.False(PanoptoSoapRetry.IsTransient(new InvalidOperationException()));
        // Starting from 4000 ms, the third attempt's delay is expected to be 5000 ms, well under
        // what doubling would reach, so the computed delay is bounded.
        Assert.Equal(TimeSpan.FromMilliseconds(5000),
            PanoptoSoapRetry.ComputeDelay(new PanoptoSoapRetryOptions { InitialDelayMs = 4000 }, 3));
    }

    /// <summary>
    /// The base URL's own path segment survives the join because it ends in '/'.
    /// </summary>
    [Fact]
    public void The_endpoint_joins_the_service_path_onto_the_site()
        => Assert.Equal("https://panopto.example/site/Panopto/PublicAPI/4.6/SessionManagement.svc",
            PanoptoEndpointBuilder.BuildEndpoint("https://panopto.example/site/", "Panopto/PublicAPI/4.6/SessionManagement.svc").Uri.AbsoluteUri);

    [Fact]
    public void A_certificate_bypass_scoped_to_the_site_accepts_a_web_request_to_that_host_only()
    {
        // Scopes the bypass to one host name and swallows its warning text.
        CertificateValidation.AllowInsecureServerCertificateBypass("panopto.example", warn: _ => { });
#pragma warning disable SYSLIB0014 // ServicePointManager hands its callback the WebRequest being made.
        // Calls the validation callback the way ServicePointManager would, passing a chain error
        // with no certificate or chain objects.
        bool Accepts(string url) => CertificateValidation.CustomCertificateValidation(
            WebRequest.Create(url), null, null, SslPolicyErrors.RemoteCertificateChainErrors);
#pragma warning restore SYSLIB0014

        Assert.True(Accepts("https://panopto.example/Panopto/PublicAPI/4.6/SessionManagement.svc"));
        // The same chain error on a different host is still refused.
        Assert.False(Accepts("https://other.example/Panopto/PublicAPI/4.6/SessionManagement.svc"));
    }
}
