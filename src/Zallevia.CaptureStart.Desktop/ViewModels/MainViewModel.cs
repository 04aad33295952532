using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zallevia.CaptureStart.Desktop.Core;
using Zallevia.CaptureStart.Desktop.Core.Licensing;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop.ViewModels;

/// <summary>The whole window: which stage shows and what it offers. Everything it shows comes from the
/// core's state, and only one stage is ever on screen.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly CaptureStartController controller;
    private readonly ILogger<MainViewModel> log;
    private readonly ILicence? licence;

    public MainViewModel(CaptureStartController controller, ILogger<MainViewModel> log,
        ILicence? licence = null)
    {
        this.controller = controller;
        this.log = log;
        this.licence = licence;
        BusyText = "";
        Recorders = [];
    }

    [ObservableProperty]
    public partial DesktopStage Stage { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string BusyText { get; set; }

    /// <summary>The address the embedded page should load, or null while there is nothing to show.</summary>
    [ObservableProperty]
    public partial Uri? WebStart { get; set; }

    // ---- site ----

    public bool IsSiteSetup => Stage == DesktopStage.SiteSetup;
    public bool IsSignIn => Stage == DesktopStage.SignIn;
    public bool IsRegistration => Stage == DesktopStage.Registration;
    public bool IsStarting => Stage == DesktopStage.Starting;
    public bool IsRunning => Stage == DesktopStage.Running;

    // ---- the self-check ----

    // The account invented for a self-check; null for ordinary use.
    private string? _checkUser;

    /// <summary>Shows the given page in the embedded view under an invented user, and does nothing
    /// more. Used only by the self-check.</summary>
    public void ShowSelfCheck(Uri start, string inventedUser)
    {
        _checkUser = inventedUser;
        Stage = DesktopStage.Running;
        WebStart = start;
    }

    [ObservableProperty]
    public partial string? SiteAddress { get; set; }
    [ObservableProperty]
    public partial bool IsChangingSite { get; set; }
    public bool IsSignedIn => controller.SignedInUser is not null;

    public string SiteLabel => string.IsNullOrWhiteSpace(PanoptoDirectory.HostOf(controller.Settings.PanoptoBaseUrl))
        ? "Panopto site: not set up"
        : "Panopto site: " + PanoptoDirectory.HostOf(controller.Settings.PanoptoBaseUrl);

    public string RoomLabel => string.IsNullOrWhiteSpace(controller.Settings.RoomName)
        ? ""
        : controller.Settings.RoomName;

    /// <summary>
    /// The invented self-check user shows only while nobody is really signed in.
    /// </summary>
    public string UserLabel => controller.SignedInUser ?? _checkUser ?? "";

    [RelayCommand]
    private async Task SaveSiteAsync()
    {
        var changed = false;
        await Busy("Checking…", async () =>
        {
            var saved = await controller.SaveSiteAsync(SiteAddress!);
            if (!saved.Ok)
            {
                Error = saved.Error;
                return;
            }
            // This is cleared only after a successful save, so a rejected address keeps the
            // change-site stage and its cancel option.
            IsChangingSite = false;

            // Whatever was signed in is tied to the address that just changed.
            await controller.SignOutAsync();
            WebStart = null;
            changed = true;
        });
        // As in SignInAsync, the advance runs after Busy has finished, so its own Busy steps run.
        if (changed) await AdvanceAsync(tryRemembered: true);
    }

    // ---- changing the Panopto address ----

    /// <summary>Puts the setup stage back on screen with the current address, so the lecturer can check it.</summary>
    [RelayCommand]
    private async Task ChangeSiteAsync()
    {
        // The running session is stopped and the page unloaded before the address can change under
        // it.
        await controller.StopAsync();
        WebStart = null;
        SiteAddress = controller.Settings.PanoptoBaseUrl;
        IsChangingSite = true;
        Error = null;
        Stage = DesktopStage.SiteSetup;
    }

    [RelayCommand]
    private async Task CancelChangeSiteAsync()
    {
        IsChangingSite = false;
        Error = null;
        await AdvanceAsync(tryRemembered: false);
    }

    // ---- sign in ----

    [RelayCommand]
    private async Task SignInAsync()
    {
        var signedIn = false;
        await Busy("Signing in…", async () =>
        {
            var result = await controller.SignInAsync(Username!, Password!, Remember);
            // The password is dropped whether sign-in worked or not, so it never stays in the view
            // model after an attempt.
            Password = null;
            if (!result.Ok)
            {
                Error = result.Error;
                return;
            }
            signedIn = true;
        });
        // This advance runs after Busy has finished. AdvanceAsync may call Busy again, and that
        // inner call would be skipped while IsBusy is still true.
        if (signedIn) await AdvanceAsync(tryRemembered: false);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        await controller.SignOutAsync();
        WebStart = null;
        Error = null;
        Username = controller.Remembered().Username;
        Stage = DesktopStage.SignIn;
        // Stage may already be SignIn, and setting it to the same value raises nothing, so
        // IsSignedIn is raised here directly.
        OnPropertyChanged(nameof(IsSignedIn));
    }

    // ---- registration ----

    public ObservableCollection<RecorderChoice> Recorders { get; }

    [ObservableProperty]
    public partial RecorderChoice? SelectedRecorder { get; set; }

    [ObservableProperty]
    public partial string? RoomName { get; set; }
    [ObservableProperty]
    public partial string? RoomCode { get; set; }
    [ObservableProperty]
    public partial string? FolderText { get; set; }
    [ObservableProperty]
    public partial string? EmailDomain { get; set; }

    // Lets the lecturer leave the registration stage again when the room was already registered.
    [ObservableProperty]
    public partial bool CanCancelRegistration { get; set; }

    [ObservableProperty]
    public partial string? Username { get; set; }
    [ObservableProperty]
    public partial string? Password { get; set; }
    [ObservableProperty]
    public partial bool Remember { get; set; }

    /// <summary>Why the chosen Panopto name is not the recorder this PC really uses; null when it is, or when the check is switched off.</summary>
    [ObservableProperty]
    public partial string? RecorderWarning { get; set; }

    [ObservableProperty]
    public partial bool SkipLecternPcCheck { get; set; }

    [RelayCommand]
    private async Task ChangeRoomAsync()
    {
        await controller.StopAsync();
        WebStart = null;
        CanCancelRegistration = controller.Settings.IsRegistered;
        await ShowRegistrationAsync();
    }

    [RelayCommand]
    private async Task SaveRegistrationAsync()
    {
        var result = controller.SaveRegistration(new RegistrationInput(
            SelectedRecorder, RoomCode, RoomName, FolderText, EmailDomain, SkipLecternPcCheck));
        if (!result.Ok)
        {
            Error = result.Error;
            return;
        }
        Error = null;
        await AdvanceAsync(tryRemembered: false);
    }

    [RelayCommand]
    private async Task CancelRegistrationAsync()
    {
        Error = null;
        await AdvanceAsync(tryRemembered: false);
    }

    private async Task ShowRegistrationAsync()
    {
        Error = null;
        Stage = DesktopStage.Registration;
        var s = controller.Settings;

        // What the last installation chose, pre-filled for this one.
        RoomName = s.RoomName;
        // A room code equal to the room name is shown empty, so the field only holds a code that
        // differs from the name.
        RoomCode = s.RoomCode == s.RoomName ? null : s.RoomCode;
        FolderText = s.FolderOverrideId?.ToString();
        EmailDomain = s.EmailDomain;
        SkipLecternPcCheck = s.SkipLecternPcCheck;

        await Busy("Reading the recorders from Panopto…", async () =>
        {
            var listed = await controller.ListRecordersAsync();
            // The list is emptied before the result is checked, so a failed read leaves no
            // recorders to choose from.
            Recorders.Clear();
            if (!listed.Ok)
            {
                Error = listed.Error;
                return;
            }
            foreach (var r in listed.Value!)
            {
                Recorders.Add(r);
            }
            // The choice this machine already made, if it is still on the server.
            SelectedRecorder = Recorders.FirstOrDefault(r => r.Id == s.RecorderId);
        });
    }

    // ---- start up and run ----

    /// <summary>Works out where the lecturer got to last time and puts them there.</summary>
    public async Task InitializeAsync()
    {
        (Username, _) = controller.Remembered();
        StartLicenceChecks();
        await AdvanceAsync(tryRemembered: true);
    }

    // ---- the licence ----

    public string LicenceLine => licence?.StatusLine ?? "";

    private static readonly TimeSpan LicenceCheckEvery = TimeSpan.FromHours(1);

    private readonly CancellationTokenSource licenceChecks = new();

    // Runs in the background so that opening the window does not wait on it; the status line
    // is replaced when a check finishes.
    private void StartLicenceChecks()
    {
        if (licence is null) return;
        // The status line is worked out from the licence, so it has to be raised by hand whenever
        // the licence reports a change.
        licence.Changed += (_, _) => OnPropertyChanged(nameof(LicenceLine));
        OnPropertyChanged(nameof(LicenceLine));

        var cancel = licenceChecks.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                using var every = new PeriodicTimer(LicenceCheckEvery);
                while (true)
                {
                    try
                    {
                        // Settings are read again on every pass, so a room registered after
                        // start-up is used from the next check on. Until then the machine name
                        // stands in for both the recorder id and the room name.
                        var settings = controller.Settings;
                        await licence.RefreshAsync(
                            settings.RecorderId?.ToString() ?? Environment.MachineName,
                            string.IsNullOrWhiteSpace(settings.RoomName) ? Environment.MachineName : settings.RoomName,
                            cancel);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        log.LogWarning(e, "The licence check failed; it will be tried again.");
                    }

                    // The first check runs at once and later checks run hourly. Cancelling the
                    // token makes the wait throw, and the outer catch ends the loop quietly.
                    if (!await every.WaitForNextTickAsync(cancel)) break;
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    private async Task AdvanceAsync(bool tryRemembered)
    {
        Error = null;
        var next = controller.NextStage();
        if (next == DesktopStage.SignIn && tryRemembered && controller.Remembered().Remembered)
        {
            // Runs inside Busy, so an exception from the remembered sign-in becomes the generic
            // message, not a crash. The stage is then worked out again from what the controller
            // now holds.
            await Busy("Signing in…", () => controller.TrySignInWithRememberedAsync());
            next = controller.NextStage();
            // Errors.Last may be null, and then no message is shown even though sign-in is still
            // needed.
            if (next == DesktopStage.SignIn) Error = controller.Errors.Last?.Message;
        }

        switch (next)
        {
            case DesktopStage.Registration:
                // Reached by advancing, not by choosing to change the room, so there is no earlier
                // registration to go back to.
                CanCancelRegistration = false;
                await ShowRegistrationAsync();
                return;
            case DesktopStage.Starting:
                await StartAsync();
                return;
            default:
                Stage = next;
                return;
        }
    }

    private async Task StartAsync()
    {
        Stage = DesktopStage.Starting;
        BusyText = "Starting Capture Start…";

        var (result, start) = await controller.StartAsync();
        if (!result.Ok)
        {
            Error = result.Error;
            // After a failed start, registration must be completed again before leaving this
            // stage.
            CanCancelRegistration = false;
            Stage = DesktopStage.Registration;
            await ShowRegistrationAsync();
            // ShowRegistrationAsync clears Error at its start, so the start failure is set again
            // afterwards to stay on screen above the recorder list.
            Error = result.Error;
            return;
        }

        WebStart = start;
        Stage = DesktopStage.Running;
    }

    [RelayCommand]
    private void CopyDiagnostics()
    {
        // Only the copying needs WPF; the window does it for us.
        DiagnosticsRequested?.Invoke(controller.Diagnostics());
    }

    /// <summary>Copying to the clipboard is the window's job; the window listens and does it.</summary>
    public event Action<string>? DiagnosticsRequested;

    public void ReportWebViewProblem(string plainMessage, string? code, Exception? detail)
    {
        if (detail is not null) log.LogError(detail, "The web view failed.");
        controller.Errors.Record(plainMessage, code);
        Error = plainMessage;
    }

    /// <summary>Called when the window closes. Stops the licence checks and the controller.</summary>
    public Task ShutdownAsync()
    {
        // This ends the background licence loop. The controller is stopped separately, and the
        // caller awaits that.
        licenceChecks.Cancel();
        return controller.StopAsync();
    }

    // ---- helpers ----

    private async Task Busy(string text, Func<Task> work)
    {
        // A second request while one is running is dropped, not queued. The work is not run at all
        // and no error is shown.
        if (IsBusy) return;
        IsBusy = true;
        BusyText = text;
        Error = null;
        try
        {
            await work();
        }
        catch (Exception e)
        {
            log.LogError(e, "Unexpected problem during {Step}.", text);
            // The details go only to the log, so the lecturer is sent to the diagnostics rather
            // than shown the exception.
            Error = "Something went wrong. Use Copy diagnostics and send the result to whoever supports Capture Start.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnStageChanged(DesktopStage value)
    {
        OnPropertyChanged(nameof(IsSiteSetup));
        OnPropertyChanged(nameof(IsSignIn));
        OnPropertyChanged(nameof(IsRegistration));
        OnPropertyChanged(nameof(IsStarting));
        OnPropertyChanged(nameof(IsRunning));
        // These values come from the controller and the self-check user, not from observable
        // fields. Raising them on every stage change is what keeps the labels current.
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(RoomLabel));
        OnPropertyChanged(nameof(SiteLabel));
        OnPropertyChanged(nameof(UserLabel));
    }

    partial void OnSelectedRecorderChanged(RecorderChoice? value)
    {
        RecorderWarning = SkipLecternPcCheck ? null : LecternPcCheck.Warning(value, LecternPcCheck.ThisPcAddresses());
        // The recorder's name is copied only into an empty room name, so a name the lecturer typed
        // is never overwritten.
        if (value is not null && string.IsNullOrWhiteSpace(RoomName)) RoomName = value.Name;
    }

    // Ticking the box clears the warning; unticking it checks again, so switching the check back on
    // does not quietly go on being ignored.
    partial void OnSkipLecternPcCheckChanged(bool value) =>
        RecorderWarning = value
            ? null
            : LecternPcCheck.Warning(SelectedRecorder, LecternPcCheck.ThisPcAddresses());
}
