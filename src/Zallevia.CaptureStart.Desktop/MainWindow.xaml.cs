using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Zallevia.CaptureStart.Desktop.Core;
using Zallevia.CaptureStart.Desktop.Core.Diagnostics;
using Zallevia.CaptureStart.Desktop.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace Zallevia.CaptureStart.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private bool _webReady;
    private Uri? _allowedOrigin; // site + port gate for hosted pages
    private string? _checkPage; // instrumented packaged self-check: which window
    private string? _checkOut;
    private bool _checkDone;
    private bool _closing; // set once the app is allowed to close
    private DispatcherTimer? _toastTimer; // the timer of the toast on screen
    private bool _recordingInProgress; // a recording is happening right now

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.PropertyChanged += OnViewModelChanged;
        vm.DiagnosticsRequested += text =>
        {
            try { Clipboard.SetText(text); ShowToast("Diagnostics copied"); }
            catch { ShowToast("Couldn't reach the clipboard; try again"); }
        };
        // Closing asks the view model to shut down and settle state BEFORE
        // the window disappears, and asks for confirmation first if a
        // recording is in progress (so a recording is never ended
        // accidentally). The real close is cancelled once to let that
        // cleanup finish.
        Closing += OnClosingAsync;
    }

    private async void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to WebStart matters here; a null start blanks the page instead of loading
        // one, and only once the WebView exists.
        if (e.PropertyName != nameof(MainViewModel.WebStart)) return;
        if (_vm.WebStart is { } start) await ShowWebAsync(start);
        else if (_webReady) Web.CoreWebView2.Navigate("about:blank");
    }

    /// <summary>Loads a hosted page in the WebView, hardened: no DevTools or
    /// host features, and only the chosen site/port may load inside;
    /// anything else opens in the default browser instead.</summary>
    private async Task ShowWebAsync(Uri start)
    {
        try
        {
            if (!_webReady)
            {
                // A per-user data folder, so the WebView never needs a
                // writable install folder.
                var data = AppPaths.WebViewDataDir;
                // The browser environment and its handlers are set up once; later starts reuse
                // them and only navigate.
                var env = await CoreWebView2Environment.CreateAsync(null, data);
                await Web.EnsureCoreWebView2Async(env);
                var core = Web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.NewWindowRequested += OnNewWindowRequested;
                // The page reports recording state through web messages; CloseWarning decides from
                // the previous value and the message whether a recording is running.
                core.WebMessageReceived += (_, m) =>
                    _recordingInProgress = CloseWarning.RecordingInProgress(
                        _recordingInProgress, m.WebMessageAsJson);
                _webReady = true;
            }
            // Only the chosen site and port may load in-place; everything
            // else opens outside.
            _allowedOrigin = new Uri(start.GetLeftPart(UriPartial.Authority));
            Web.CoreWebView2.Navigate(start.ToString());
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            // Both failures use the same code; only the user-facing text differs.
            _vm.ReportWebViewProblem(NoWebView, ErrorCodes.WebViewMissing, ex);
        }
        catch (Exception ex) // a DLL present but the runtime unusable, or a load failure
        {
            _vm.ReportWebViewProblem(WebViewFailed, ErrorCodes.WebViewMissing, ex);
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Navigations whose target can't be parsed as an absolute URI are left to proceed
        // untouched.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) return;
        if (target.Scheme == "about") return; // our own about:blank reset
        // Stay in place only on the chosen site's host and port.
        if (_allowedOrigin is not null
            && Uri.Compare(target, _allowedOrigin,
                UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0)
            return;
        e.Cancel = true;
        OpenInBrowser(target);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Never open another in-process window; hand web links to the browser.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) OpenInBrowser(target);
    }

    private static void OpenInBrowser(Uri target)
    {
        // Only http and https links are handed to the shell; other schemes are dropped silently.
        if (target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp) return;
        // A missing or failing default browser is ignored, so a link click never crashes the
        // window.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.ToString()) { UseShellExecute = true }); }
        catch { }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The trailing slash is trimmed so "/launch/" and "/launch" match the same page.
        var page = new Uri(Web.CoreWebView2.Source).AbsolutePath.TrimEnd('/');
        // The self-check runs even on failed navigations, so an error page can still be captured.
        if (_checkPage is not null) await OnCheckNavigationAsync(page);
        if (!e.IsSuccess) return;
        // The login page, alone, gets the user's name filled in and is
        // submitted automatically, unless it is showing an error.
        if (!string.Equals(page, "/launch", StringComparison.OrdinalIgnoreCase)) return;
        // Serialising the label gives a quoted, escaped JavaScript string literal, so quotes in
        // the name can't break the script.
        var name = JsonSerializer.Serialize(_vm.UserLabel);
        var script = "(function () {\r\n" +
                     "  var form = document.querySelector('form[method=\"post\"]');\r\n" +
                     "  var name = document.getElementById('Username');\r\n" +
                     "  if (!form || !name || document.querySelector('.alert-danger')) return 'stay';\r\n" +
                     "  name.value = " + name + ";\r\n" +
                     "  form.submit();\r\n" +
                     "  return 'sent';\r\n" +
                     "})();";
        // A failed injection only leaves the login form for the user to submit.
        try { await Web.CoreWebView2.ExecuteScriptAsync(script); } catch { }
    }
    /// <summary>Arms the instrumented packaged self-check: once this window's
    /// page is reached, its visible text lands in <paramref name="outDir"/>.</summary>
    public void EnableSelfCheck(string page, string outDir)
    {
        _checkPage = page;
        _checkOut = outDir;
    }

    private async Task OnCheckNavigationAsync(string page)
    {
        // The check writes its output at most once per window.
        if (_checkDone || _checkOut is null) return;
        var proven = string.Equals(page, "/RecordNow", StringComparison.OrdinalIgnoreCase);
        // The not-found check first waits for the working page, then deliberately navigates to a
        // path that doesn't exist.
        if (_checkPage == "not-found" && proven)
        {
            // _allowedOrigin is set by the time any page has loaded, since every start passes
            // through ShowWebAsync.
            Web.CoreWebView2.Navigate(new Uri(_allowedOrigin!, "/no-such-page").ToString());
            return;
        }
        var atRest = _checkPage == "availability" && proven
                  || _checkPage == "not-found"
                     && string.Equals(page, "/no-such-page", StringComparison.OrdinalIgnoreCase);
        if (!atRest) return;
        _checkDone = true;
        // The pause lets the page finish its own scripts before text is read: 10 s for
        // availability, 2 s for not-found.
        await Task.Delay(_checkPage == "availability"
            ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(2));
        if (_checkPage == "availability")
        {
            // Type an invented title, then press Check availability and
            // wait the panel out.
            try
            {
                await Web.CoreWebView2.ExecuteScriptAsync(
                    "(function () {\r\n" +
                    "  var t = document.getElementById('title');\r\n" +
                    "  if (t) { t.value = 'Invented lecture (self-check)'; t.dispatchEvent(new Event('input', { bubbles: true })); }\r\n" +
                    "  var b = document.getElementById('btnCheck');\r\n" +
                    "  if (b && !b.disabled) { b.click(); return 'pressed'; }\r\n" +
                    "  return 'not pressed';\r\n" +
                    "})();");
            }
            catch (Exception) { }
            // The 12 s wait gives the availability panel time to show its result.
            await Task.Delay(TimeSpan.FromSeconds(12));
        }
        string text;
        try
        {
            var value = await Web.CoreWebView2.ExecuteScriptAsync("document.title + '\\n' + document.body.innerText");
            // ExecuteScriptAsync returns JSON, so the string result arrives quoted and must be
            // deserialised.
            text = JsonSerializer.Deserialize<string>(value) ?? "";
        }
        catch (Exception) { text = ""; }
        Directory.CreateDirectory(_checkOut);
        await File.WriteAllTextAsync(
            Path.Combine(_checkOut, "window-" + _checkPage + ".visible.txt"),
            "window: " + Title + Environment.NewLine + text);
        // The empty .ready file is written last, so its presence means the text file is complete.
        await File.WriteAllTextAsync(Path.Combine(_checkOut, _checkPage + ".ready"), "");
    }

    private void ShowToast(string text)
    {
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        // Each toast gets its own timer; a newer toast stops the earlier one's, so it is not hidden early.
        _toastTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        timer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; timer.Stop(); };
        _toastTimer = timer;
        timer.Start();
    }

    private async void OnClosingAsync(object? sender, CancelEventArgs e)
    {
        // The second pass comes from the Close call queued below and lets the window go.
        if (_closing) return; // second pass: allow the close
        if (_recordingInProgress &&
            MessageBox.Show(this,
                "A recording is in progress. If you close Capture Start, it carries " +
                "on in Panopto until its planned end. Open Capture Start again to " +
                "follow it or stop it.\n\nClose anyway?",
                "Recording in progress", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true; // keep the recording and this window
            return;
        }
        // Closing can't await, so this first close is cancelled and repeated once shutdown is
        // done.
        e.Cancel = true; // hold the close until shutdown settles
        _closing = true;
        // Shutdown errors are swallowed so the window always closes.
        try { await _vm.ShutdownAsync(); } catch { }
        // Background priority queues the repeat close after the current Closing event has
        // returned.
        await Dispatcher.InvokeAsync(Close, DispatcherPriority.Background);
    }

    private void OnLicencePanel(object sender, RoutedEventArgs e)
    {
        // The Licence control sits outside the web view, so toggling its popup
        // never crosses the page boundary and needs no JavaScript.
        LicencePanel.IsOpen = !LicencePanel.IsOpen;
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximizeRestore(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    public const string NoWebView = "Capture Start needs the Microsoft Edge WebView2 Runtime, which isn't installed on this PC. Ask IT to install it, then open Capture Start again.";
    public const string WebViewFailed = "Capture Start couldn't show its recording screen. Use Copy diagnostics and send the result to whoever supports Capture Start.";
}
