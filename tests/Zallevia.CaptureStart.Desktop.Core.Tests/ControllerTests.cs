using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zallevia.CaptureStart.Desktop.Core.Diagnostics;
using Zallevia.CaptureStart.Desktop.Core.Hosting;
using Zallevia.CaptureStart.Desktop.Core.Licensing;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.Tests.Shared;

namespace Zallevia.CaptureStart.Desktop.Core.Tests;

/// <summary>Each desktop job through CaptureStartController, against the stand-ins.</summary>
public class ControllerTests : IAsyncLifetime
{
    private StandIns _standIns = null!;

    public async Task InitializeAsync() => _standIns = await StandIns.StartAsync();

    public async Task DisposeAsync() => await _standIns.DisposeAsync();

    [Fact]
    public async Task Only_a_site_that_answers_as_panopto_is_saved()
    {
        await using var desktop = new Desktop();
        var c = desktop.Controller;

        var other = await c.SaveSiteAsync(_standIns.Http + "/timetable/");
        var nothing = await c.SaveSiteAsync($"http://127.0.0.1:{StandIns.FreePort()}");
        Assert.Equal((ErrorCodes.SiteNotPanopto, ErrorCodes.SiteUnreachable), (other.Code, nothing.Code));
        Assert.Contains("not a Panopto site", other.Error);
        Assert.Contains("Nothing answered", nothing.Error);
        // After both failures no site is saved, so the controller still asks for site setup.
        Assert.Equal(DesktopStage.SiteSetup, c.NextStage());

        // The address goes in without its trailing slash and comes back with it, in both the
        // result and the stored settings, so saving normalises the base address.
        var saved = await c.SaveSiteAsync(_standIns.Https.TrimEnd('/'));
        Assert.Equal(_standIns.Https, saved.Value);
        Assert.Equal(_standIns.Https, desktop.Settings.Load().PanoptoBaseUrl);
        Assert.Equal(DesktopStage.SignIn, c.NextStage());
    }

    [Fact]
    public async Task Signing_in_needs_the_account_password()
    {
        await using var desktop = new Desktop();
        var c = desktop.Controller;
        await c.SaveSiteAsync(_standIns.Https);

        // A wrong password leaves SignedInUser null and records the failure on c.Errors, whose
        // last message the next assertion reads.
        var refused = await c.SignInAsync("jdoe", "wrong", remember: false);
        Assert.Equal(ErrorCodes.SignInRefused, refused.Code);
        Assert.StartsWith("Panopto did not accept that username and password.", c.Errors.Last!.Message);
        Assert.Null(c.SignedInUser);

        // The username is given with spaces around it and is stored trimmed; with remember: false,
        // Remembered still returns the username, paired with false.
        Assert.True((await c.SignInAsync(" jdoe ", "jdoe-password", remember: false)).Ok);
        Assert.Equal(("jdoe", DesktopStage.Registration), (c.SignedInUser, c.NextStage()));
        Assert.Equal(("jdoe", false), c.Remembered());
    }

    [Fact]
    public async Task The_room_is_registered_with_a_recorder_from_the_site()
    {
        await using var desktop = new Desktop();
        var c = desktop.Controller;
        await c.SaveSiteAsync(_standIns.Https);
        await c.SignInAsync("jdoe", "jdoe-password", remember: false);

        var recorders = (await c.ListRecordersAsync()).Value!;
        // The names are compared in order, so the listing must return the seeded recorders in this
        // order.
        Assert.Equal(["B202", "C105", "D001", "E310", "F020"], recorders.Select(r => r.Name));
        var c105 = recorders.Single(r => r.Name == "C105");

        // Each bad registration is refused with its own code: first no recorder chosen, then a
        // folder value the site does not know.
        Assert.Equal(ErrorCodes.RecorderMissing, c.SaveRegistration(new RegistrationInput(null, "C105", "Room C105", null, null, false)).Code);
        Assert.Equal(ErrorCodes.FolderNotFound, c.SaveRegistration(new RegistrationInput(c105, null, null, "not-a-folder", null, false)).Code);
        // A blank room code falls back to the room name, as the saved RoomCode shows, and the
        // folder text is stored as a Guid in FolderOverrideId.
        Assert.True(c.SaveRegistration(new RegistrationInput(c105, " ", "Room C105", StandIns.Catchall, null, true)).Ok);

        var saved = desktop.Settings.Load();
        Assert.Equal((c105.Id, "Room C105", "Room C105", Guid.Parse(StandIns.Catchall), true),
            (saved.RecorderId, saved.RoomName, saved.RoomCode, saved.FolderOverrideId, saved.SkipLecternPcCheck));
        Assert.Equal(DesktopStage.Starting, c.NextStage());
    }

    [Fact]
    public async Task Starting_runs_the_api_and_the_web_front_end_in_this_process()
    {
        await using var desktop = await new Desktop().RegisteredAsync(_standIns.Https);

        // StartAsync returns both the result and a start address, which the test later fetches
        // from the web front end.
        var (result, start) = await desktop.Controller.StartAsync();

        Assert.True(result.Ok, result.Error);
        Assert.Equal(DesktopStage.Running, desktop.Controller.NextStage());
        var running = desktop.Host.Current!;
        Assert.Equal(("Jane Doe", "personal folder"), (running.Folder.Name, running.Folder.Source));
        using var http = new HttpClient();
        Assert.Contains("Sign in to continue", await http.GetStringAsync(start));
        // The hosted API needs the key that the running host generated. The lectern lookup matches
        // this machine's name to room F020 and answers 404 for any other name.
        http.DefaultRequestHeaders.Add("X-Api-Key", running.ApiKey);
        var lectern = await http.GetFromJsonAsync<JsonElement>($"{running.ApiBase}/api/record-now/lectern?machineName={Environment.MachineName}");
        Assert.Equal(("F020", "Studio F020"), (lectern.GetProperty("code").GetString(), lectern.GetProperty("name").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{running.ApiBase}/api/record-now/lectern?machineName=another-pc")).StatusCode);

        await desktop.Controller.StopAsync();
        // Stopping brings the controller back to the Starting stage, not to an earlier one.
        Assert.Equal(DesktopStage.Starting, desktop.Controller.NextStage());
    }

    [Fact]
    public async Task A_licence_server_that_refuses_stops_a_start_with_its_words_and_leaves_the_rest_working()
    {
        await using var desktop = await new Desktop().RegisteredAsync(_standIns.Https);
        var settings = new LicenceSettings("stand-in-site", new Uri(_standIns.Http + "/"), 30);
        // The licence is installed through the static HostedLicence.Current, which the started API
        // then consults, as the refusal below shows; the finally block clears it again.
        HostedLicence.Current = new SiteLicence(settings, LicenceClient.Create(settings),
            new LicenceStateStore(Path.Combine(desktop.Folder, "licence.json"), desktop.Logs.CreateLogger("licence")),
            TimeProvider.System, desktop.Logs.CreateLogger<SiteLicence>(), DiagnosticsReport.Version);
        try
        {
            var (_, start) = await desktop.Controller.StartAsync();
            var running = desktop.Host.Current!;
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("X-Api-Key", running.ApiKey);

            var refused = await (await http.PostAsJsonAsync($"{running.ApiBase}/api/record-now/start",
                new { recorderId = StandIns.F020, roomCode = "F020", userId = "jdoe" })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal((false, 9), (refused.GetProperty("canStart").GetBoolean(), refused.GetProperty("failureReason").GetInt32()));
            Assert.Equal(Zallevia.Stubs.LicenceStandIn.Refusal, refused.GetProperty("message").GetString());

            // With a random session id, status still answers with state 0 and stop with success
            // false while the licence refuses, and the front end still serves the start address.
            var unknown = Guid.NewGuid();
            Assert.Equal(0, (await http.GetFromJsonAsync<JsonElement>($"{running.ApiBase}/api/record-now/status/{unknown}")).GetProperty("state").GetInt32());
            Assert.False((await (await http.PostAsync($"{running.ApiBase}/api/record-now/stop/{unknown}", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(start)).StatusCode);
        }
        finally
        {
            // Clearing the static licence keeps it from reaching tests that run after this one.
            HostedLicence.Current = null!;
        }
    }

    [Fact]
    public async Task Diagnostics_and_the_self_check_report_what_they_saw()
    {
        await using var desktop = await new Desktop().RegisteredAsync(_standIns.Https);
        // The refused sign-in gives the report a last error to show, and the report is also
        // checked to never contain the account's password text.
        await desktop.Controller.SignInAsync("jdoe", "wrong", remember: false);

        var report = desktop.Controller.Diagnostics();
        Assert.Contains("Panopto site: localhost", report);
        Assert.Contains("Room: Studio F020 (code F020)", report);
        Assert.Contains("Last error: CS-AUTH-01", report);
        Assert.DoesNotContain("jdoe-password", report);

        var context = SelfCheck.InventedContext();
        var output = Path.Combine(desktop.Folder, "self-check");
        // The host is started on SelfCheck's invented context, and SavePagesAsync then writes the
        // files read below: pages.txt, with each page's name and status, and the recording page as
        // HTML and as visible text.
        await desktop.Host.StartAsync(context, TimeSpan.FromSeconds(60));
        await SelfCheck.SavePagesAsync(context, output);

        Assert.Equal(["launch 200", "recording 200", "error 200", "not-found 404"], File.ReadAllLines(Path.Combine(output, "pages.txt")));
        Assert.Contains(SelfCheck.User, File.ReadAllText(Path.Combine(output, "page-recording.visible.txt")));
        Assert.Contains("href=\"https://panopto.dalmerel.example/Panopto/Pages/Sessions/List.aspx\"", File.ReadAllText(Path.Combine(output, "page-recording.html")));
    }
}
