/*
 * Decides whether an address is a Panopto site by fetching the recorder-management service path
 * relative to it and looking for two marker words in the reply. It returns one of three outcomes:
 * Panopto, NotPanopto or Unreachable. A bad address, a network failure or a timeout gives
 * Unreachable instead of throwing.
 */
namespace Zallevia.CaptureStart.Desktop.Core.Setup;

/// <summary>
/// Asks the site's RemoteRecorderManagement endpoint whether it is Panopto: a GET of the .svc
/// answers with the WCF service document, which names the service and links its wsdl.
/// </summary>
public sealed class PanoptoSiteChecker : ISiteChecker
{
    private readonly HttpClient _http;

    public PanoptoSiteChecker(HttpClient? http = null)
    {
        // With an infinite timeout only the caller's token ends the wait. A timeout on a supplied
        // client shows up as TaskCanceledException and is caught below.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<SiteCheckResult> CheckAsync(string baseUrl, CancellationToken ct = default)
    {
        SiteCheckResult Unreachable(string host) => new(SiteCheckOutcome.Unreachable,
            $"Nothing answered at {host}. Check the address, and that this PC is on your institution's network.");

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var site))
        {
            return Unreachable(baseUrl);
        }

        var host = site.Host;
        try
        {
            // Standard URI resolution keeps the last path segment only when the base ends in "/".
            // The trailing slash that SiteSetupService adds is what stops a site under a sub-path
            // losing that path.
            using var response = await _http.GetAsync(new Uri(site, PanoptoPaths.RemoteRecorderManagement), ct);
            var page = await response.Content.ReadAsStringAsync(ct);
            // The body is read whatever the status, but it only counts when the status is a
            // success. Both words must be present, in any case.
            return response.IsSuccessStatusCode
                && page.Contains("RemoteRecorderManagement", StringComparison.OrdinalIgnoreCase)
                && page.Contains("wsdl", StringComparison.OrdinalIgnoreCase)
                    ? new SiteCheckResult(SiteCheckOutcome.Panopto, $"Panopto answered at {host}.")
                    : new SiteCheckResult(SiteCheckOutcome.NotPanopto,
                        $"{host} answered, but it is not a Panopto site. Check the address of your Panopto site.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Cancellation that surfaces as TaskCanceledException is also reported as Unreachable,
            // using the parsed host.
            return Unreachable(host);
        }
    }
}
