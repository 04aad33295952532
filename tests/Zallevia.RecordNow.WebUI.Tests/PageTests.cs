/*
 * Runs the real front end in-process through WebApplicationFactory in Development, with the device
 * validation client's transport replaced by a FakeApi so no real API is contacted. Each test
 * builds a client from _web, sometimes layering on more settings or services, submits the launch
 * form through Launch, and then checks the rendered HTML or the URLs the fake recorded. xUnit
 * makes a new class instance for each test, so each test gets its own FakeApi and its Asked list
 * starts empty.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Zallevia.RecordNow.WebUI.Tests;

/// <summary>The front end's pages as Program.cs builds them, in Development, with the service API faked.</summary>
public class PageTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// The handler factory in the constructor closes over this instance, so a test can set Down or
    /// read Asked after the pages have run.
    /// </summary>
    private readonly FakeApi _api = new();
    private readonly WebApplicationFactory<Program> _web;

    public PageTests(WebApplicationFactory<Program> web)
        => _web = web.WithWebHostBuilder(b => b
            .UseEnvironment("Development")
            .UseSetting("RecordNowApi:WarmupIntervalMinutes", "0")
            .ConfigureServices(s => s.AddHttpClient<IDeviceValidationService, DeviceValidationService>()
                .ConfigurePrimaryHttpMessageHandler(() => _api)));

    /// <summary>
    /// The form is fetched first because the post must carry the anti-forgery token that page
    /// rendered. The same client keeps the cookie that pairs with that token.
    /// </summary>
    private static async Task<HttpResponseMessage> Launch(HttpClient client, params (string Name, string Value)[] fields)
    {
        var form = await client.GetStringAsync("/launch");
        // The pattern needs the name attribute before value inside the same tag. If there is no
        // match, the token is empty and the post carries no valid token.
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync("/launch", new FormUrlEncodedContent(
            fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Append(new("__RequestVerificationToken", token))));
    }

    [Fact]
    public async Task A_username_leads_to_the_recording_page_for_the_default_recorder()
    {
        var client = _web.CreateClient();

        // A blank username is sent first on the same client, to check the validation message
        // before a real launch.
        Assert.Contains("Username is required.", await (await Launch(client, ("Username", " "))).Content.ReadAsStringAsync());

        var landed = await Launch(client, ("Username", "jdoe"), ("Password", "x"));
        var page = await landed.Content.ReadAsStringAsync();
        // The test client follows redirects, so the final request's path shows where the post
        // ended up.
        Assert.Equal("/RecordNow", landed.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("<dd id=\"user\">jdoe</dd>", page);
        Assert.Contains("\"recorderId\":\"a0000000-0000-4000-8000-00000000b202\"", page);
        Assert.Contains("\"apiKey\":\"dev-capture-start-api-key\"", page);
        Assert.Contains("href=\"https://localhost:5443/Panopto/Pages/Sessions/List.aspx\"", page);
    }

    [Fact]
    public async Task The_my_folder_link_is_left_out_for_a_site_address_that_is_not_http_or_https()
    {
        // Only the site address changes; everything else is inherited from _web.
        var ftpSite = _web.WithWebHostBuilder(b => b.UseSetting("Panopto:BaseUrl", "ftp://panopto.example.ac.uk/"));

        var page = await (await Launch(ftpSite.CreateClient(), ("Username", "jdoe"))).Content.ReadAsStringAsync();

        Assert.Contains("<dd id=\"user\">jdoe</dd>", page);
        Assert.DoesNotContain("Open My Panopto Folder", page);
    }

    [Fact]
    public async Task Simulated_device_validation_resolves_a_mapped_lectern_and_explains_every_other_outcome()
    {
        // Each simulation uses a fresh client. .Result blocks until the launch post finishes, then
        // the body is read.
        Task<string> Simulate(string ip) => Launch(_web.CreateClient(), ("Username", "asmith"),
            ("SimulateDeviceValidation", "true"), ("SimulatedSourceIp", ip)).Result.Content.ReadAsStringAsync();

        Assert.Contains("a0000000-0000-4000-8000-00000000c105", await Simulate("192.0.2.45"));
        // This address matches no specific arm in the fake, so it falls to the resolver's
        // NotMapped answer.
        Assert.Contains("Simulated IP 10.9.9.9 is not mapped to any recorder.", await Simulate("10.9.9.9"));
        Assert.Contains("matches more than one recorder", await Simulate("192.0.2.99"));
        // Only three octets are given.
        Assert.Contains("Enter a valid IPv4 address.", await Simulate("10.9.9"));
        // This is set last, so every lookup above it got an answer.
        _api.Down = true;
        Assert.Contains("could not be reached to look up the room recorder", await Simulate("192.0.2.45"));
    }

    [Fact]
    public async Task Enforced_device_validation_reads_the_callers_own_address_and_not_a_forwarded_header_it_sends()
    {
        var lectern = _web.WithWebHostBuilder(b => b
            .UseSetting("RecordNow:DeviceValidation:Enabled", "true")
            .ConfigureServices(s => s.AddSingleton<IStartupFilter>(new CallerAddress(IPAddress.Parse("203.0.113.7")))));
        var client = lectern.CreateClient();
        client.DefaultRequestHeaders.Add("X-Forwarded-For", "192.0.2.45");

        var page = await (await Launch(client, ("Username", "jdoe"), ("EnforceDeviceValidation", "true"))).Content.ReadAsStringAsync();

        Assert.Contains(_api.Asked, url => url.Contains("sourceIp=203.0.113.7"));
        Assert.Contains("This device is not registered for Capture Start in this room.", page);
    }

    /// <summary>Gives every request the connection address of a client that is not a proxy.</summary>
    private sealed class CallerAddress(IPAddress address) : IStartupFilter
    {
        /// <summary>
        /// The override is added before next(app), so it runs ahead of the app's own middleware.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, call) => { context.Connection.RemoteIpAddress = address; return call(); });
            next(app);
        };
    }

    [Fact]
    public async Task The_warm_up_calls_the_apis_health_once_the_front_end_starts()
    {
        var warmed = _web.WithWebHostBuilder(b => b
            .UseSetting("RecordNowApi:WarmupIntervalMinutes", "5")
            .ConfigureServices(s => s.AddHttpClient(ApiWarmupService.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => _api)));

        // Reading Server starts the host, and with it the warm-up, without sending any request.
        _ = warmed.Server;
        // Polls up to 50 times at 100 ms, about five seconds, and stops early once /health
        // appears.
        for (var i = 0; i < 50 && !_api.Asked.Contains("/health"); i++) await Task.Delay(100);

        Assert.Contains("/health", _api.Asked);
    }

    [Fact]
    public async Task Not_found_pages_answer_404_and_other_errors_the_general_page()
    {
        var client = _web.CreateClient();

        var asked = await client.GetAsync("/Error?code=404");
        var unknown = await client.GetAsync("/no-such-page");
        // An explicit 404 code and an unmatched route must both answer with a 404 status.
        Assert.Equal((HttpStatusCode.NotFound, HttpStatusCode.NotFound), (asked.StatusCode, unknown.StatusCode));
        // The apostrophe appears HTML-encoded in the rendered page.
        Assert.Contains("We couldn&#x27;t find that page", await unknown.Content.ReadAsStringAsync());
        Assert.Contains("Something went wrong", await client.GetStringAsync("/Error"));
    }

    [Fact]
    public async Task Clearing_the_session_returns_to_launch_and_forgets_the_room()
    {
        var client = _web.CreateClient();
        await Launch(client, ("Username", "jdoe"));

        // The post has no body. After it, /RecordNow shows the sign-in prompt again.
        var cleared = await client.PostAsync("/session/clear", null);

        Assert.Equal("/launch", cleared.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Sign in to continue", await client.GetStringAsync("/RecordNow"));
    }
}
