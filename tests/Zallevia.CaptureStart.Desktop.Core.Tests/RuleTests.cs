/*
 * Checks four desktop rules against small in-process doubles, with no real network or user profile
 * involved. Each licence is built by Licence, which wires SiteLicence to a handler that answers
 * every request from a delegate, a state file in a fresh temp folder and a TimeProvider the test
 * can move forward. The lectern check, the settings loader and the close warning are static or
 * self-contained, so their tests call them directly with literal input.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Zallevia.CaptureStart.Desktop.Core.Licensing;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Settings;

namespace Zallevia.CaptureStart.Desktop.Core.Tests;

/// <summary>The rules the desktop jobs rest on: the licence's decisions, the lectern check, a damaged settings file and the close warning.</summary>
public class RuleTests
{
    /// <summary>
    /// One start request shared by every licence call; its expiry is an hour after the class loads,
    /// so it is still in the future while the tests run.
    /// </summary>
    private static readonly LicenceStartRequest Start = new("https://panopto.example/", "rec-1", "B202", "jdoe", DateTime.UtcNow.AddHours(1));

    /// <summary>
    /// A TimeProvider whose current time is whatever Now holds, so a test can jump days ahead by
    /// assigning Now between calls.
    /// </summary>
    private sealed class Clock(DateTime now) : TimeProvider
    {
        public DateTime Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Every request sent through this handler gets the delegate's result, and a delegate that
    /// throws makes every send fail the way an unreachable server would.
    /// </summary>
    private sealed class Server(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer());
    }

    /// <summary>
    /// A client is only built for configured settings. The state file sits in a new temp subfolder
    /// on each call, so no licence state carries from one SiteLicence to the next.
    /// </summary>
    private static SiteLicence Licence(LicenceSettings settings, Func<HttpResponseMessage>? server, TimeProvider clock)
        => new(settings, settings.IsConfigured ? LicenceClient.Create(settings, new Server(server!)) : null!,
            new LicenceStateStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "state.json"), NullLogger.Instance),
            clock, NullLogger.Instance, "test");

    [Fact]
    public async Task The_licence_refuses_offline_and_runs_a_trial_only_without_a_server()
    {
        // Configured settings whose server delegate throws, so the licence cannot reach its server
        // at all.
        var settings = new LicenceSettings("site-key", new Uri("http://127.0.0.1:9/"), 30);
        var unreachable = Licence(settings, () => throw new HttpRequestException("refused"), TimeProvider.System);
        // Being configured but unreachable means refusal with the offline wording, not a fallback
        // to the trial.
        Assert.Equal(SiteLicence.OfflineWords, (await unreachable.BeginStartAsync(Start)).Message);
        Assert.Equal("Offline: licence check needed", unreachable.StatusLine);

        var clock = new Clock(DateTime.UtcNow);
        // With no licence settings there is no client, and the start decision rests on the trial
        // and the injected clock.
        var unconfigured = Licence(LicenceSettings.NotConfigured, null, clock);
        Assert.True((await unconfigured.BeginStartAsync(Start)).Allowed);
        Assert.Equal("Not licensed yet · Trial: 30 days left", unconfigured.StatusLine);
        // Moving the clock 31 days on takes it past the 30 days the status line reported a moment
        // before, so the next start is refused with the trial-ended wording.
        clock.Now = clock.Now.AddDays(31);
        Assert.Equal(SiteLicence.TrialEndedWords, (await unconfigured.BeginStartAsync(Start)).Message);
    }

    [Fact]
    public void The_lectern_warning_names_the_enrolled_pc_unless_this_is_it()
    {
        // The enrolled address carries spaces on both sides, so the match below works only because
        // both addresses are trimmed before comparing.
        var enrolled = new RecorderChoice(Guid.NewGuid(), "C105", " 192.0.2.45 ");

        Assert.Null(LecternPcCheck.Warning(enrolled, ["10.0.0.1", "192.0.2.45 "]));
        // A recorder with a blank enrolled address gives no warning, and neither does having no
        // recorder chosen at all.
        Assert.Null(LecternPcCheck.Warning(new RecorderChoice(Guid.NewGuid(), "F020", " "), ["10.0.0.1"]));
        Assert.Null(LecternPcCheck.Warning(null, []));
        // When no address of this PC matches, the warning names the PC's own address.
        Assert.Contains("This PC is 10.0.0.1, so Start will be refused here.", LecternPcCheck.Warning(enrolled, ["10.0.0.1"]));
        // With no addresses at all the warning says the PC is off the network rather than naming
        // one.
        Assert.Contains("This PC is not on a network", LecternPcCheck.Warning(enrolled, []));
    }

    [Fact]
    public void A_damaged_settings_file_starts_again()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        // Text that is not JSON, so Load has to cope with a parse failure.
        File.WriteAllText(path, "{ not json");

        var loaded = new JsonSettingsStore(NullLogger<JsonSettingsStore>.Instance, path).Load();

        // A damaged file yields defaults, no base URL and not registered, instead of an exception.
        Assert.Equal((null, false), (loaded.PanoptoBaseUrl, loaded.IsRegistered));
    }

    /// <summary>
    /// The first argument is the state before the message and the last the state expected after it.
    /// A recording-state message sets the state to its own recording value; a message of another
    /// type leaves true as true even though it says recording false; the unreadable message leaves
    /// false as false.
    /// </summary>
    [Theory]
    [InlineData(false, """{"type":"recording-state","recording":true}""", true)]
    [InlineData(true, """{"type":"something-else","recording":false}""", true)]
    [InlineData(false, "not json", false)]
    public void The_close_warning_follows_the_pages_recording_messages(bool before, string message, bool after)
        => Assert.Equal(after, CloseWarning.RecordingInProgress(before, message));
}
