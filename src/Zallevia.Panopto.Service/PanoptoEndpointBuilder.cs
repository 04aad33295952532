/*
 * Turns a base URL and a service path into a WCF endpoint address; blank arguments throw.
 */
using System.ServiceModel;

namespace Zallevia.Panopto.Service;

public static class PanoptoEndpointBuilder
{
    public static EndpointAddress BuildEndpoint(string baseUrl, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        var baseUri = new Uri(baseUrl);
        var fullUri = new Uri(baseUri, relativePath);
        return new EndpointAddress(fullUri);
    }
}
