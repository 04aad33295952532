using Microsoft.Extensions.Logging;
using Zallevia.CaptureStart.Desktop.Core.Diagnostics;
using Zallevia.CaptureStart.Desktop.Core.Hosting;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Security;
using Zallevia.CaptureStart.Desktop.Core.Settings;
using Zallevia.CaptureStart.Desktop.Core.Setup;

// The desktop's statics (the hosted licence, the log provider, the service hosts) are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zallevia.CaptureStart.Desktop.Core.Tests;

/// <summary>The controller built from the real classes as App.xaml.cs builds it, its files in a folder of its own.</summary>
public sealed class Desktop : IAsyncDisposable
{
    public Desktop()
    {
        Folder = Directory.CreateTempSubdirectory("capture-start-").FullName;
        Logs = CaptureStartLogging.Create(Path.Combine(Folder, "logs"));
        var errors = new ErrorLog();
        Settings = new JsonSettingsStore(Logs.CreateLogger<JsonSettingsStore>(), Path.Combine(Folder, "settings.json"));
        Host = new LocalServiceHost(Logs.CreateLogger<LocalServiceHost>());
        Controller = new CaptureStartController(
            Settings,
            new DpapiCredentialStore(Logs.CreateLogger<DpapiCredentialStore>(), Folder),
            new SiteSetupService(new PanoptoSiteChecker(), Settings, errors, Logs.CreateLogger<SiteSetupService>()),
            new PanoptoDirectory(new PanoptoClientFactory(), errors, Logs.CreateLogger<PanoptoDirectory>()),
            Host,
            errors,
            Logs.CreateLogger<CaptureStartController>());
    }

    public string Folder { get; }
    public ILoggerFactory Logs { get; }
    public JsonSettingsStore Settings { get; }
    public LocalServiceHost Host { get; }
    public CaptureStartController Controller { get; }

    /// <summary>Site saved, jdoe signed in and F020 registered, as a lecturer leaves it after the first run.</summary>
    public async Task<Desktop> RegisteredAsync(string site)
    {
        Assert.True((await Controller.SaveSiteAsync(site)).Ok);
        Assert.True((await Controller.SignInAsync("jdoe", "jdoe-password", remember: false)).Ok);
        var recorders = await Controller.ListRecordersAsync();
        Assert.True(Controller.SaveRegistration(new RegistrationInput(
            recorders.Value!.Single(r => r.Name == "F020"), "F020", "Studio F020", null, "example.ac.uk", false)).Ok);
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        Logs.Dispose();
    }
}
