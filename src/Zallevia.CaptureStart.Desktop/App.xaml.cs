/*
 * Starts the desktop app by building logging, settings, credential storage, the site-setup and
 * directory services and a local service host into one controller, then hands it and a licence to
 * the view model behind the main window. A "--self-check <outDir> <page>" launch skips the licence
 * and starts a second host on invented data. It saves pages to the folder and exits with code 3 if
 * that host cannot start. Dispatcher exceptions are logged, shown and swallowed. On exit the app
 * waits a bounded time for the view model and the self-check host to stop, then disposes logging.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Zallevia.CaptureStart.Desktop.Core;
using Zallevia.CaptureStart.Desktop.Core.Diagnostics;
using Zallevia.CaptureStart.Desktop.Core.Hosting;
using Zallevia.CaptureStart.Desktop.Core.Licensing;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Security;
using Zallevia.CaptureStart.Desktop.Core.Settings;
using Zallevia.CaptureStart.Desktop.Core.Setup;
using Zallevia.CaptureStart.Desktop.ViewModels;
using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop;

/// <summary>Composition root.</summary>
public partial class App : Application
{
    /// <summary>The message shown when the window cannot start at all.</summary>
    public const string CouldNotStart =
        "Capture Start could not start. Use Copy diagnostics after reopening it, " +
        "or send the newest file from the Capture Start logs folder to " +
        "whoever supports Capture Start.";

    /// <summary>
    /// Owned here and disposed in OnExit; it is created before the try block so the catch can still
    /// log a startup failure.
    /// </summary>
    private ILoggerFactory? _logs;
    private MainViewModel? _vm;
    private LocalServiceHost? _checkHost;

    /// <inheritdoc />
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        _logs = CaptureStartLogging.Create();
        var log = _logs.CreateLogger("Zallevia.CaptureStart.Desktop");
        log.LogInformation("Capture Start {Version} starting.", DiagnosticsReport.Version);

        try
        {
            // This single ErrorLog instance is shared by site setup, the directory and the
            // controller.
            var errorLog = new ErrorLog();
            var settings = new JsonSettingsStore(_logs.CreateLogger<JsonSettingsStore>());
            var credentials = new DpapiCredentialStore(_logs.CreateLogger<DpapiCredentialStore>());
            var siteChecker = new PanoptoSiteChecker();
            var controller = new CaptureStartController(
                settings,
                credentials,
                new SiteSetupService(siteChecker, settings, errorLog,
                    _logs.CreateLogger<SiteSetupService>()),
                new PanoptoDirectory(new PanoptoClientFactory(), errorLog,
                    _logs.CreateLogger<PanoptoDirectory>()),
                new LocalServiceHost(_logs.CreateLogger<LocalServiceHost>()),
                errorLog,
                _logs.CreateLogger<CaptureStartController>());

            // This needs at least three arguments, so Args[1] and Args[2] exist later:
            // "--self-check out launch" gives a null licence, but "--self-check out" falls through
            // to a normal start with a licence.
            var licence = e.Args.Length >= 3 && e.Args[0] == "--self-check"
                ? (SiteLicence?)null
                : CreateLicence(log);
            // Set before the view model is built, and it holds null during a self-check.
            HostedLicence.Current = licence;

            _vm = new MainViewModel(controller, _logs.CreateLogger<MainViewModel>(), licence);

            var window = new MainWindow(_vm);
            MainWindow = window;

            // Self-check: run on invented data and save the pages. No real password is needed.
            if (e.Args.Length >= 3 && e.Args[0] == "--self-check")
            {
                await RunSelfCheckAsync(window, e.Args[1], e.Args[2], log);
                // Returning here skips the normal Show and InitializeAsync, because the self-check
                // path shows the window itself.
                return;
            }

            window.Show();
            await _vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            log.LogCritical(ex, "Capture Start could not start.");
            MessageBox.Show(CouldNotStart, "Zallevia Capture Start", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code -1 marks a failed start, while a failed self-check uses 3.
            Shutdown(-1);
        }
    }

    private SiteLicence CreateLicence(ILogger log)
    {
        var settings = LicenceSettings.FromRegistry();
        log.LogInformation("Licence settings: {Settings}.", settings);

        return new SiteLicence(
            settings,
            settings.IsConfigured ? LicenceClient.Create(settings) : null,
            new LicenceStateStore(AppPaths.LicenceStateFile,
                _logs!.CreateLogger<LicenceStateStore>()),
            TimeProvider.System,
            _logs!.CreateLogger<SiteLicence>(),
            DiagnosticsReport.Version);
    }

    private async Task RunSelfCheckAsync(MainWindow window, string outDir, string page, ILogger log)
    {
        log.LogInformation("Self-check ({Page}) starting on invented data.", page);
        // This host is separate from the controller's own and is kept in a field so OnExit can
        // stop it.
        _checkHost = new LocalServiceHost(_logs!.CreateLogger<LocalServiceHost>());
        var ctx = SelfCheck.InventedContext();

        try
        {
            // Any failure within the 90-second start, or while saving pages, lands in the catch
            // below.
            await _checkHost.StartAsync(ctx, TimeSpan.FromSeconds(90));
            await SelfCheck.SavePagesAsync(ctx, outDir);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Self-check could not start the service.");
            // The folder is created so the failure marker can always be written there.
            Directory.CreateDirectory(outDir);
            File.WriteAllText(Path.Combine(outDir, "self-check-failed.txt"),
                "The self-check could not start the recording service. See the Capture Start log.");
            Shutdown(3);
            return;
        }

        window.EnableSelfCheck(page, outDir);
        window.Show();
        // The launch address is the invented WebBase with "/launch" appended.
        _vm!.ShowSelfCheck(new Uri(ctx.WebBase + "/launch"), ctx.Credentials.Username);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logs?.CreateLogger("Zallevia.CaptureStart.Desktop").LogError(e.Exception, "Unhandled problem in the window.");
        MessageBox.Show(
            "Something went wrong. Use Copy diagnostics and send the result to " +
            "whoever supports Capture Start.",
            "Zallevia Capture Start", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message.
        e.Handled = true;
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        // Each Wait blocks for up to 10 seconds and returns rather than throwing on timeout, while
        // the catches stop a faulted shutdown from skipping logger disposal.
        try { _vm?.ShutdownAsync().Wait(TimeSpan.FromSeconds(10)); } catch { /* best effort */ }
        try { _checkHost?.StopAsync().Wait(TimeSpan.FromSeconds(10)); } catch { /* best effort */ }
        _logs?.Dispose();
        base.OnExit(e);
    }
}
