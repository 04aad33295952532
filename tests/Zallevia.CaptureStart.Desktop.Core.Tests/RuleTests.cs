using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Zallevia.CaptureStart.Desktop.Core.Hosting;
using Zallevia.CaptureStart.Desktop.Core.Licensing;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Settings;

namespace Zallevia.CaptureStart.Desktop.Core.Tests;

/// <summary>The rules the desktop jobs rest on: the licence's decisions, the lectern check, settings and service arguments.</summary>
public class RuleTests
{
    private static readonly LicenceStartRequest Start = new("https://panopto.example/", "rec-1", "B202", "jdoe", DateTime.UtcNow.AddHours(1));

    private sealed class Clock(DateTime now) : TimeProvider
    {
        public DateTime Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class Server(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer());
    }

    private static SiteLicence Licence(LicenceSettings settings, Func<HttpResponseMessage>? server, TimeProvider clock)
        => new(settings, settings.IsConfigured ? LicenceClient.Create(settings, new Server(server!)) : null!,
            new LicenceStateStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "state.json"), NullLogger.Instance),
            clock, NullLogger.Instance, "test");

    [Fact]
    public async Task The_licence_refuses_with_the_servers_words_refuses_offline_and_runs_a_trial_only_without_a_server()
    {
        var settings = new LicenceSettings("site-key", new Uri("http://127.0.0.1:9/"), 30);
        var refusing = Licence(settings, () => new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent("""{"granted":false,"message":"No licence for this site."}""", Encoding.UTF8, "application/json"),
        }, TimeProvider.System);
        Assert.Equal(new LicenceDecision(false, "No licence for this site.", null), await refusing.BeginStartAsync(Start));

        var unreachable = Licence(settings, () => throw new HttpRequestException("refused"), TimeProvider.System);
        Assert.Equal(SiteLicence.OfflineWords, (await unreachable.BeginStartAsync(Start)).Message);
        Assert.Equal("Offline: licence check needed", unreachable.StatusLine);

        var clock = new Clock(DateTime.UtcNow);
        var unconfigured = Licence(LicenceSettings.NotConfigured, null, clock);
        Assert.True((await unconfigured.BeginStartAsync(Start)).Allowed);
        Assert.Equal("Not licensed yet · Trial: 30 days left", unconfigured.StatusLine);
        clock.Now = clock.Now.AddDays(31);
        Assert.Equal(SiteLicence.TrialEndedWords, (await unconfigured.BeginStartAsync(Start)).Message);
    }

    [Fact]
    public void The_lectern_warning_names_the_enrolled_pc_unless_this_is_it()
    {
        var enrolled = new RecorderChoice(Guid.NewGuid(), "C105", " 192.0.2.45 ");

        Assert.Null(LecternPcCheck.Warning(enrolled, ["10.0.0.1", "192.0.2.45 "]));
        Assert.Null(LecternPcCheck.Warning(new RecorderChoice(Guid.NewGuid(), "F020", " "), ["10.0.0.1"]));
        Assert.Null(LecternPcCheck.Warning(null, []));
        Assert.Contains("This PC is 10.0.0.1, so Start will be refused here.", LecternPcCheck.Warning(enrolled, ["10.0.0.1"]));
        Assert.Contains("This PC is not on a network", LecternPcCheck.Warning(enrolled, []));
    }

    [Fact]
    public void Settings_come_back_as_saved_and_a_damaged_file_starts_again()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        var store = new JsonSettingsStore(NullLogger<JsonSettingsStore>.Instance, path);
        var recorder = Guid.NewGuid();
        store.Save(new DesktopSettings { PanoptoBaseUrl = "https://panopto.example/", RecorderId = recorder, RoomName = "B202", RememberPassword = true });

        var loaded = store.Load();
        Assert.Equal(("https://panopto.example/", recorder, true, true), (loaded.PanoptoBaseUrl, loaded.RecorderId, loaded.RememberPassword, loaded.IsRegistered));

        File.WriteAllText(path, "{ not json");
        Assert.Null(store.Load().PanoptoBaseUrl);
    }

    [Fact]
    public void Each_service_is_started_as_the_desktop_service_with_this_rooms_settings()
    {
        var ctx = new LaunchContext(
            new DesktopSettings { PanoptoBaseUrl = "https://panopto.example/", RecorderId = Guid.Parse("a0000000-0000-4000-8000-00000000b202"), RoomCode = "B202", RoomName = "Room B202" },
            new PanoptoCredentials("jdoe", "secret"), new TargetFolder(Guid.Parse("f0000000-0000-4000-8000-000000000002"), "Jane Doe", "personal folder"),
            5100, 5101, "key-1");

        var api = ServiceConfiguration.ToArgs(ServiceConfiguration.ForApi(ctx));
        Assert.Contains("--applicationName=Zallevia.RecordNow.Api", api);
        Assert.Contains("--hostingStartupAssemblies=Zallevia.CaptureStart.Desktop.Core", api);
        Assert.Contains("--urls=http://127.0.0.1:5100", api);
        Assert.Contains("--Auth:ApiKey=key-1", api);
        Assert.Contains("--Panopto:Password=secret", api);
        Assert.Contains("--RecordNow:DefaultFolderId=f0000000-0000-4000-8000-000000000002", api);
        Assert.Contains("--Cors:AllowedOrigins:0=http://127.0.0.1:5101", api);
        Assert.Contains("--CaptureStart:Lectern:RoomCode=B202", api);

        var web = ServiceConfiguration.ForWeb(ctx);
        Assert.Equal(("Zallevia.RecordNow.WebUI", "http://127.0.0.1:5100", "key-1", "a0000000-0000-4000-8000-00000000b202"),
            (web["applicationName"], web["RecordNowApi:BaseUrl"], web["RecordNowApi:ApiKey"], web["RecordNow:DeviceValidation:DefaultRecorderId"]));
        Assert.NotEqual(ServiceConfiguration.NewApiKey(), ServiceConfiguration.NewApiKey());
    }

    [Theory]
    [InlineData(false, """{"type":"recording-state","recording":true}""", true)]
    [InlineData(true, """{"type":"recording-state","recording":false}""", false)]
    [InlineData(true, """{"type":"something-else","recording":false}""", true)]
    [InlineData(true, """"text message"""", true)]
    [InlineData(false, "not json", false)]
    public void The_close_warning_follows_the_pages_recording_messages(bool before, string message, bool after)
        => Assert.Equal(after, CloseWarning.RecordingInProgress(before, message));
}
