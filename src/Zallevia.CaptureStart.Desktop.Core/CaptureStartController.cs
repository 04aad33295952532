using Microsoft.Extensions.Logging;
using Zallevia.CaptureStart.Desktop.Core.Diagnostics;
using Zallevia.CaptureStart.Desktop.Core.Hosting;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Security;
using Zallevia.CaptureStart.Desktop.Core.Settings;
using Zallevia.CaptureStart.Desktop.Core.Setup;

namespace Zallevia.CaptureStart.Desktop.Core;

/// <summary>
/// Everything the window asks of the desktop, in the order of the first-run journey: the site,
/// the sign-in, the room's registration, and starting the in-process services. The window holds
/// no state of its own; it asks <see cref="NextStage"/> where the lecturer is.
/// </summary>
public sealed class CaptureStartController
{
    /// <summary>How long each in-process service gets to answer after it is started.</summary>
    public static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(60);

    public const string NoRecorderChosen = "Choose this room's recorder from the list.";
    public const string FolderNotAnId = "The folder to record into must be a Panopto folder id, such as 3f2b8c4e-0000-4000-8000-000000000000, or left empty.";
    public const string ServicesDidNotStart = "Capture Start could not start its recording service on this PC. Use Copy diagnostics and send the result to whoever supports Capture Start.";
    public const string NotSignedIn = "Sign in to Panopto first.";

    private readonly ISettingsStore _settings;
    private readonly ICredentialStore _credentials;
    private readonly SiteSetupService _site;
    private readonly PanoptoDirectory _directory;
    private readonly LocalServiceHost _host;
    private readonly ILogger<CaptureStartController> _log;
    private PanoptoCredentials? _signedIn;

    public CaptureStartController(ISettingsStore settings, ICredentialStore credentials, SiteSetupService site,
        PanoptoDirectory directory, LocalServiceHost host, IErrorLog errors, ILogger<CaptureStartController> log)
    {
        _settings = settings;
        _credentials = credentials;
        _site = site;
        _directory = directory;
        _host = host;
        Errors = errors;
        _log = log;
        Settings = settings.Load();
    }

    /// <summary>The settings as last saved.</summary>
    public DesktopSettings Settings { get; private set; }

    public IErrorLog Errors { get; }

    public string? SignedInUser => _signedIn?.Username;

    private string BaseUrl => Settings.PanoptoBaseUrl ?? "";

    public DesktopStage NextStage() =>
        string.IsNullOrWhiteSpace(Settings.PanoptoBaseUrl) ? DesktopStage.SiteSetup
        : _signedIn is null ? DesktopStage.SignIn
        : !Settings.IsRegistered ? DesktopStage.Registration
        : _host.Current is null ? DesktopStage.Starting
        : DesktopStage.Running;

    /// <summary>Checks and saves the Panopto site.</summary>
    public async Task<DirectoryResult<string>> SaveSiteAsync(string address, CancellationToken ct = default)
    {
        var saved = await _site.SaveAsync(address, ct);
        Settings = _settings.Load();
        return saved;
    }

    /// <summary>The last account, and whether its password is stored so sign-in can happen unasked.</summary>
    public (string? Username, bool Remembered) Remembered()
        => (Settings.Username, Settings.RememberPassword && Settings.Username is { } user && _credentials.HasPassword(user));

    public async Task<DirectoryResult<bool>> SignInAsync(string username, string password, bool remember, CancellationToken ct = default)
    {
        var credentials = new PanoptoCredentials((username ?? "").Trim(), password ?? "");
        var result = await _directory.SignInAsync(BaseUrl, credentials, ct);
        if (!result.Ok)
        {
            return result;
        }

        _signedIn = credentials;
        Settings.Username = credentials.Username;
        Settings.RememberPassword = remember;
        _settings.Save(Settings);
        if (remember) _credentials.SavePassword(credentials.Username, credentials.Password);
        else _credentials.Clear(credentials.Username);
        return result;
    }

    /// <summary>Signs in with the stored password, when there is one; a refusal stays in <see cref="Errors"/>.</summary>
    public async Task TrySignInWithRememberedAsync(CancellationToken ct = default)
    {
        var (user, remembered) = Remembered();
        if (remembered && _credentials.LoadPassword(user!) is { } password)
        {
            await SignInAsync(user!, password, remember: true, ct);
        }
    }

    /// <summary>Stops the services and forgets the account for this session; a stored password stays.</summary>
    public async Task SignOutAsync()
    {
        await StopAsync();
        _signedIn = null;
    }

    public Task<DirectoryResult<IReadOnlyList<RecorderChoice>>> ListRecordersAsync(CancellationToken ct = default)
        => _signedIn is null
            ? Task.FromResult(DirectoryResult<IReadOnlyList<RecorderChoice>>.Fail(NotSignedIn, ErrorCodes.SignInFailed))
            : _directory.ListRecordersAsync(BaseUrl, _signedIn, ct);

    /// <summary>
    /// Saves this PC's room: the recorder, the room name (the recorder's name when left empty), the
    /// room code (the name when left empty), an optional folder id, the e-mail domain and whether
    /// the lectern PC check is skipped.
    /// </summary>
    public DirectoryResult<DesktopSettings> SaveRegistration(RegistrationInput input)
    {
        if (input.Recorder is null)
        {
            Errors.Record(NoRecorderChosen, ErrorCodes.RecorderMissing);
            return DirectoryResult<DesktopSettings>.Fail(NoRecorderChosen, ErrorCodes.RecorderMissing);
        }

        Guid? folder = null;
        if (!string.IsNullOrWhiteSpace(input.FolderText))
        {
            if (!Guid.TryParse(input.FolderText.Trim(), out var id))
            {
                Errors.Record(FolderNotAnId, ErrorCodes.FolderNotFound);
                return DirectoryResult<DesktopSettings>.Fail(FolderNotAnId, ErrorCodes.FolderNotFound);
            }

            folder = id;
        }

        var roomName = string.IsNullOrWhiteSpace(input.RoomName) ? input.Recorder.Name : input.RoomName.Trim();
        Settings.RecorderId = input.Recorder.Id;
        Settings.RecorderName = input.Recorder.Name;
        Settings.RoomName = roomName;
        Settings.RoomCode = string.IsNullOrWhiteSpace(input.RoomCode) ? roomName : input.RoomCode.Trim();
        Settings.FolderOverrideId = folder;
        Settings.EmailDomain = string.IsNullOrWhiteSpace(input.EmailDomain) ? null : input.EmailDomain.Trim();
        Settings.SkipLecternPcCheck = input.SkipLecternPcCheck;
        _settings.Save(Settings);
        _log.LogInformation("Registered room {Room} ({Code}) with recorder {Recorder}.", Settings.RoomName, Settings.RoomCode, Settings.RecorderName);
        return DirectoryResult<DesktopSettings>.Success(Settings);
    }

    /// <summary>
    /// Starts the API and the web front end in this process for the registered room and the
    /// signed-in account, recording into the folder from settings or the account's own folder.
    /// Returns the page the window shows.
    /// </summary>
    public async Task<(DirectoryResult<bool> Result, Uri? Start)> StartAsync(CancellationToken ct = default)
    {
        if (_signedIn is null)
        {
            return (DirectoryResult<bool>.Fail(NotSignedIn, ErrorCodes.SignInFailed), null);
        }

        var folder = Settings.FolderOverrideId is { } id
            ? new TargetFolder(id, "the folder set in Capture Start settings", "settings")
            : await _directory.FindOwnFolderAsync(BaseUrl, _signedIn, ct);
        if (!folder.Found)
        {
            return (DirectoryResult<bool>.Fail(folder.Problem ?? PanoptoDirectory.FolderNotFound, ErrorCodes.FolderNotFound), null);
        }

        var context = new LaunchContext(Settings, _signedIn, folder,
            LocalServiceHost.FreeLoopbackPort(), LocalServiceHost.FreeLoopbackPort(), ServiceConfiguration.NewApiKey());
        try
        {
            await _host.StartAsync(context, ServiceStartTimeout, ct);
        }
        catch (HostStartException ex)
        {
            _log.LogError(ex, "The in-process services did not start.");
            await _host.StopAsync();
            Errors.Record(ServicesDidNotStart, ErrorCodes.ServiceStart);
            return (DirectoryResult<bool>.Fail(ServicesDidNotStart, ErrorCodes.ServiceStart), null);
        }

        return (DirectoryResult<bool>.Success(true), new Uri(context.WebBase + "/launch"));
    }

    public Task StopAsync() => _host.StopAsync();

    public string Diagnostics() => DiagnosticsReport.Build(Settings, _settings.SettingsLocation, SignedInUser, Errors.Last,
        _host.Current, LecternPcCheck.ThisPcAddresses());
}
