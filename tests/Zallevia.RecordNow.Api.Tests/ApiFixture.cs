/*
 * Hosts the real API in memory in Development, with its Panopto, timetable and Pearl gateway
 * addresses pointed at StandIns. InitializeAsync starts StandIns first because the API's settings
 * need their addresses. Tests take a client from Client, optionally after With to change settings,
 * and read answers with Json; Start posts a record-now command.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Zallevia.Tests.Shared;

namespace Zallevia.RecordNow.Api.Tests;

/// <summary>
/// The API as Program.cs builds it, in Development with its own settings file, pointed at the
/// stand-ins started on ports of their own.
/// </summary>
public sealed class ApiFixture : IAsyncLifetime
{
    /// <summary>
    /// Sent as X-Api-Key by Client; the lookup tests' successful calls show the Development API
    /// accepts it.
    /// </summary>
    public const string ApiKey = "dev-capture-start-api-key";
    /// <summary>
    /// Recorder ids taken from StandIns so tests can use them as constants, including in attribute
    /// arguments.
    /// </summary>
    public const string B202 = StandIns.B202;
    public const string C105 = StandIns.C105;
    public const string D001 = StandIns.D001;
    public const string E310 = StandIns.E310;
    public const string F020 = StandIns.F020;

    private StandIns? _standIns;
    private WebApplicationFactory<Program>? _api;

    /// <summary>
    /// Valid only after InitializeAsync has run.
    /// </summary>
    public WebApplicationFactory<Program> Api => _api!;

    public async Task InitializeAsync()
    {
        _standIns = await StandIns.StartAsync();
        // A zero start offset makes a recording start at once instead of after a delay.
        _api = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseEnvironment("Development")
            .UseSetting("Panopto:BaseUrl", _standIns.Https)
            .UseSetting("Timetable:CustomApi:BaseUrl", _standIns.Http)
            .UseSetting("PearlControlGateway:BaseUrl", _standIns.Http)
            .UseSetting("RecordNow:StartOffset", "00:00:00"));
    }

    /// <summary>The API with some settings changed, as an operator would change them.</summary>
    public WebApplicationFactory<Program> With(params (string Key, string Value)[] settings)
        => Api.WithWebHostBuilder(b =>
        {
            // Each setting is applied on top of the fixture's own, so a later value replaces an
            // earlier one for the same key.
            foreach (var (key, value) in settings) b.UseSetting(key, value);
        });

    /// <summary>
    /// A null key sends no header at all, which is how tests reach the API without credentials.
    /// </summary>
    public static HttpClient Client(WebApplicationFactory<Program> api, string? key = ApiKey)
    {
        var client = api.CreateClient();
        if (key is not null) client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return client;
    }

    /// <summary>
    /// Reads any JSON body as a JsonElement so tests can pick properties without response types.
    /// </summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response)
        => await response.Content.ReadFromJsonAsync<JsonElement>();

    public static async Task<JsonElement> Start(HttpClient client, object command)
    {
        using var response = await client.PostAsJsonAsync("/api/record-now/start", command);
        return await Json(response);
    }

    /// <summary>
    /// The API is stopped before StandIns, the services its settings point at.
    /// </summary>
    public async Task DisposeAsync()
    {
        if (_api is not null) await _api.DisposeAsync();
        if (_standIns is not null) await _standIns.DisposeAsync();
    }
}
