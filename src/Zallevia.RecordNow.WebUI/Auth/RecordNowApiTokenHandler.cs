/*
 * HTTP message handler that adds a bearer token to outgoing requests. On each send it asks
 * ITokenAcquisition for a token for the signed-in user with the configured scopes, sets the
 * Authorization header, and passes the request down the handler chain.
 */
using Microsoft.Identity.Web;

namespace Zallevia.RecordNow.WebUI.Auth;
public sealed class RecordNowApiTokenHandler : DelegatingHandler
{
    private readonly ITokenAcquisition _tokenAcquisition;
    private readonly string[] _scopes;
    public RecordNowApiTokenHandler(
        ITokenAcquisition tokenAcquisition,
        Microsoft.Extensions.Options.IOptions<RecordNowApiSettings> options)
    {
        _tokenAcquisition = tokenAcquisition;
        // A null Scopes array becomes an empty one, so construction does not fail.
        _scopes = options.Value.Scopes ?? Array.Empty<string>();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The token is requested on behalf of the signed-in user, so this needs an
        // Entra-authenticated request.
        var token = await _tokenAcquisition.GetAccessTokenForUserAsync(_scopes);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return await base.SendAsync(request, cancellationToken);
    }
}
