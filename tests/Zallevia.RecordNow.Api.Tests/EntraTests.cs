/*
 * Runs the real API in its Test environment, where callers are authenticated with Entra tokens,
 * pointing its Entra instance and Panopto at StandIns. TokenFor gets a real token through the
 * authorization-code flow from StandIns' sign-in endpoints. The test then tries the recorder
 * lookup with no token, with a token for the wrong scope and with one for the API's scope.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Zallevia.Tests.Shared;

namespace Zallevia.RecordNow.Api.Tests;

/// <summary>The API in Entra mode (its Test settings), with tokens from the sign-in stand-in.</summary>
public class EntraTests : IAsyncLifetime
{
    /// <summary>
    /// Scope prefix; a permission name is added after the final '/'.
    /// </summary>
    private const string ApiScope = "api://a9100000-0000-4000-8000-000000000001/";

    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before the test, so the null-forgiving default is
    /// never read.
    /// </summary>
    private StandIns _standIns = null!;
    private WebApplicationFactory<Program> _api = null!;

    public async Task InitializeAsync()
    {
        _standIns = await StandIns.StartAsync();
        // Each test instance starts its own StandIns and API, since this class uses no shared
        // fixture.
        _api = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseEnvironment("Test")
            .UseSetting("Authentication:Entra:Instance", _standIns.Https)
            .UseSetting("Panopto:BaseUrl", _standIns.Https));
    }

    public async Task DisposeAsync()
    {
        await _api.DisposeAsync();
        await _standIns.DisposeAsync();
    }

    /// <summary>Signs the stand-in user in for these scopes, as a client would, and redeems the code.</summary>
    private async Task<string> TokenFor(string scopes)
    {
        // Redirects are not followed, so the authorize answer's Location header, which holds the
        // code, can be read.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var signIn = $"{_standIns.Https}{StandIns.Tenant}/oauth2/v2.0/";
        // The requested scopes are escaped because they contain spaces and ':'.
        var redirect = await http.GetAsync(signIn + "authorize?client_id=tests&redirect_uri=https://localhost/cb&response_mode=query&response_type=code&scope="
            + Uri.EscapeDataString(scopes));
        // Takes the code up to the next '&' in the redirect's query string.
        var code = Regex.Match(redirect.Headers.Location!.Query, "code=([^&]+)").Groups[1].Value;
        // The code is redeemed with the same client id and redirect URI the authorize request
        // used.
        var token = await http.PostAsync(signIn + "token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["client_id"] = "tests", ["redirect_uri"] = "https://localhost/cb",
        }));
        return (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
    }

    [Fact]
    public async Task Only_a_token_carrying_the_apis_scope_is_let_through()
    {
        // The API redirects http to https outside Development; the Authorization header is not carried across a redirect.
        var client = _api.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        var recorder = $"/api/record-now/recorder/{StandIns.B202}";

        // No token at all gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(recorder)).StatusCode);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TokenFor($"openid {ApiScope}other"));
        // A valid token for a different permission of the same API gives 403, so signature checks
        // pass and the scope check refuses.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(recorder)).StatusCode);

        // Only the access_as_user permission reaches the endpoint.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TokenFor($"openid {ApiScope}access_as_user"));
        Assert.Equal("B202", (await client.GetFromJsonAsync<JsonElement>(recorder)).GetProperty("recorderName").GetString());
    }
}
