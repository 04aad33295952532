/*
 * Runs the web front end in memory in its Test environment. Entra sign-in points at the StandIns
 * server, and FakeApi answers the device validation client's requests and records them in Asked.
 * xUnit builds a new instance for each test, so each test gets its own factory and StandIns
 * through IAsyncLifetime. Tests sign in with SignInAsync, then drive the RoomSimulation page with
 * Post, which supplies the anti-forgery token. Follow resolves the redirects that the client
 * itself does not follow.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Zallevia.Tests.Shared;

namespace Zallevia.RecordNow.WebUI.Tests;

/// <summary>The front end in Entra mode (its Test settings), signing in through the sign-in stand-in, with the service API faked.</summary>
public class EntraTests : IAsyncLifetime
{
    private readonly FakeApi _api = new();
    private StandIns _standIns = null!;
    private WebApplicationFactory<Program> _web = null!;

    public async Task InitializeAsync()
    {
        _standIns = await StandIns.StartAsync();
        // The authority is the StandIns HTTPS address followed by the tenant and /v2.0. Swapping
        // the primary handler makes FakeApi answer every request the device validation client
        // sends.
        _web = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseEnvironment("Test")
            .UseSetting("RecordNowApi:WarmupIntervalMinutes", "0")
            .UseSetting("Authentication:Entra:Authority", $"{_standIns.Https}{StandIns.Tenant}/v2.0")
            .ConfigureServices(s => s.AddHttpClient<IDeviceValidationService, DeviceValidationService>()
                .ConfigurePrimaryHttpMessageHandler(() => _api)));
    }

    public async Task DisposeAsync()
    {
        await _web.DisposeAsync();
        await _standIns.DisposeAsync();
    }

    /// <summary>
    /// Auto-redirect is off so tests can read each redirect, including the one to the external
    /// sign-in server, which the factory client cannot reach. The factory client keeps cookies
    /// between calls, which carries the sign-in through.
    /// </summary>
    private HttpClient Browser()
        => _web.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });

    /// <summary>Follows the front end's own redirects, as the browser does.</summary>
    private static async Task<HttpResponseMessage> Follow(HttpClient browser, HttpResponseMessage response)
    {
        while (response.StatusCode == HttpStatusCode.Redirect) response = await browser.GetAsync(response.Headers.Location);
        // The loop stops at the first answer that is not 302, so 301, 303 and 307 redirects come
        // back unfollowed.
        return response;
    }

    /// <summary>/launch sends the browser to the stand-in, whose form posts the code back to /signin-oidc.</summary>
    private static async Task<HttpResponseMessage> SignInAsync(HttpClient browser)
    {
        var challenge = await browser.GetAsync("/launch");
        // A plain HttpClient fetches the sign-in form from the external server. Its fields are
        // scraped by name and value, HTML-decoded, and posted to /signin-oidc through the browser
        // client, so the resulting cookies land with the front end.
        using var signIn = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var form = await signIn.GetStringAsync(challenge.Headers.Location);
        var fields = Regex.Matches(form, "name=\"([^\"]+)\" value=\"([^\"]*)\"")
            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
        return await Follow(browser, await browser.PostAsync("/signin-oidc", new FormUrlEncodedContent(fields)));
    }

    private static async Task<HttpResponseMessage> Post(HttpClient browser, string handler, params (string Name, string Value)[] fields)
    {
        // The token is read from a fresh GET of the page, so each post carries a current token for
        // the signed-in user.
        var page = await browser.GetStringAsync("/RoomSimulation");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        return await Follow(browser, await browser.PostAsync($"/RoomSimulation?handler={handler}", new FormUrlEncodedContent(
            fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Append(new("__RequestVerificationToken", token)))));
    }

    [Fact]
    public async Task Signing_in_through_entra_returns_signed_in_and_the_token_endpoint_then_gives_an_access_token()
    {
        var browser = Browser();
        // Before sign-in, the token endpoint answers 401 and tells caches not to store the
        // response.
        var before = await browser.GetAsync("/auth/token");
        Assert.Equal(HttpStatusCode.Unauthorized, before.StatusCode);
        Assert.True(before.Headers.CacheControl!.NoStore);

        var landed = await SignInAsync(browser);

        // Sign-in ends on /RoomSimulation. The token that follows has three dot-separated parts,
        // as a JWT does.
        Assert.Equal("/RoomSimulation", landed.RequestMessage!.RequestUri!.AbsolutePath);
        var token = await browser.GetFromJsonAsync<JsonElement>("/auth/token");
        Assert.Equal(3, token.GetProperty("accessToken").GetString()!.Split('.').Length);
    }

    [Fact]
    public async Task Room_simulation_continues_with_the_simulated_address_or_clears_it()
    {
        var browser = Browser();
        await SignInAsync(browser);

        // The address is sent padded with spaces and still leads to /RecordNow, with C105's
        // recorder id in the page.
        var simulated = await Post(browser, "Continue", ("SimulatedSourceIp", " 192.0.2.45 "));
        Assert.Equal("/RecordNow", simulated.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("\"recorderId\":\"a0000000-0000-4000-8000-00000000c105\"", await simulated.Content.ReadAsStringAsync());

        // Clear sends no address: the last request FakeApi saw lacks it, and the page says this PC
        // is not set up in the room.
        var cleared = await Post(browser, "Clear");
        Assert.DoesNotContain("192.0.2.45", _api.Asked[^1]);
        Assert.Contains("This PC is not set up for Capture Start in this room.", await cleared.Content.ReadAsStringAsync());
    }
}
