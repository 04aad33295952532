using System.ServiceModel;
using System.ServiceModel.Security;
using Zallevia.CaptureStart.Desktop.Core.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// Account and recorder discovery against Panopto.
///
/// Every method returns a <see cref="DirectoryResult{T}"/> whose <c>Error</c> is the exact
/// plain-English string the app shows, and every failure is also written to the
/// <see cref="IErrorLog"/>.
/// </summary>
public sealed class PanoptoDirectory
{
    readonly IPanoptoClientFactory _clients;
    readonly IErrorLog _errors;
    readonly ILogger<PanoptoDirectory> _log;

    /// <summary>Shown when no folder to record into could be found.</summary>
    public const string FolderNotFound =
        "Couldn't find your own Panopto folder. Ask your administrator to set a folder to record into in Capture Start settings.";

    public PanoptoDirectory(IPanoptoClientFactory clients, IErrorLog errors, ILogger<PanoptoDirectory> log)
    {
        _clients = clients;
        _errors = errors;
        _log = log;
    }

    /// <summary>
    /// Account check: a cheap read through SessionManagement. A bad username/password faults
    /// here the same way it would on any other call.
    /// </summary>
    public async Task<DirectoryResult<bool>> SignInAsync(string baseUrl, PanoptoCredentials credentials,
        CancellationToken ct = default)
    {
        try
        {
            // A new service is built for each call with these credentials; nothing is cached
            // between sign-ins.
            var sessions = _clients.Sessions(baseUrl, credentials);
            // The service call is synchronous; run it off the caller's thread so the UI does not freeze.
            await Task.Run(() => sessions.GetCreatorFolders(1), ct);
            _log.LogInformation("Signed in to Panopto at {Host} as {User}.", HostOf(baseUrl), credentials.Username);
            return DirectoryResult<bool>.Success(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Sign-in to {Host} failed for {User}.", HostOf(baseUrl), credentials.Username);
            // The message is built from the host only, never the base URL path or the password.
            var (message, code) = SignInFailureMessage(ex, HostOf(baseUrl));
            _errors.Record(message, code);
            return DirectoryResult<bool>.Fail(message, code);
        }
    }

    /// <summary>
    /// Every recorder with an id and a name, as <see cref="RecorderChoice"/>, with the
    /// <c>LP=</c> pair of its external id parsed out. Sorted by name, ignoring case.
    /// </summary>
    public async Task<DirectoryResult<IReadOnlyList<RecorderChoice>>> ListRecordersAsync(string baseUrl,
        PanoptoCredentials credentials, CancellationToken ct = default)
    {
        try
        {
            var recorders = await _clients.Recorders(baseUrl, credentials).ListAllRecordersAsync(ct);
            // Recorders lacking an id or a blank name are dropped silently rather than shown
            // unusable.
            var choices = recorders
                .Where(r => r.Id != Guid.Empty && !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => new RecorderChoice(r.Id, r.Name,
                    Zallevia.Panopto.Service.PanoptoExternalIdBag.Parse(r.ExternalId).TryGet("LP", out var lp) ? lp : null))
                .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return DirectoryResult<IReadOnlyList<RecorderChoice>>.Success(choices);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Listing recorders on {Host} failed.", HostOf(baseUrl));
            // Every listing failure gets this one message and code, whatever the cause.
            const string message = "Capture Start couldn't read the list of recorders from Panopto. This account may not be allowed to see them; try an administrator's account.";
            _errors.Record(message, ErrorCodes.RecordersList);
            return DirectoryResult<IReadOnlyList<RecorderChoice>>.Fail(message, ErrorCodes.RecordersList);
        }
    }

    /// <summary>
    /// The folder new recordings go into: the account's own personal folder, unless Panopto has none
    /// for it or it is one of the shared roots; then a TargetFolder that is not Found, with the
    /// reason recorded.
    /// </summary>
    public async Task<TargetFolder> FindOwnFolderAsync(string baseUrl, PanoptoCredentials credentials,
        CancellationToken ct = default)
    {
        try
        {
            using var sessions = _clients.Sessions(baseUrl, credentials);
            var folder = await Task.Run(() => sessions.GetPersonalFolder(), ct);
            if (folder is null || folder.Id == Guid.Empty)
            {
                return NoFolder("", "Panopto has no personal folder for this account");
            }

            return IsSharedRoot(folder.Name ?? "", folder.ParentFolder, folder.ChildFolders)
                ? NoFolder(folder.Name ?? "", "the personal folder is a shared root")
                : new TargetFolder(folder.Id, folder.Name ?? "", "personal folder");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Looking up the personal folder on {Host} failed.", HostOf(baseUrl));
            return NoFolder("", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Records the error once and returns a TargetFolder whose Found is false because Id is
    /// Guid.Empty.
    /// </summary>
    TargetFolder NoFolder(string name, string why)
    {
        _errors.Record(FolderNotFound, ErrorCodes.FolderNotFound);
        _log.LogInformation("No folder to record into ({Why}).", why);
        return new TargetFolder(Guid.Empty, name, "personal folder lookup", FolderNotFound);
    }

    /// <summary>
    /// Whether a folder is one of the shared roots that must never be adopted as a
    /// consultant's own folder: the folder named exactly "Users", or a parentless folder
    /// that has children.
    /// </summary>
    public static bool IsSharedRoot(string name, Guid? parent, Guid[]? children) =>
        string.Equals(name, "Users", StringComparison.Ordinal) ||
        (!parent.HasValue && children is { Length: > 0 });

    /// <summary>
    /// Host part of the base URL, or an empty string when it does not parse, for log lines.
    /// </summary>
    public static string HostOf(string baseUrl) =>
        Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host : "";

    /// <summary>
    /// Turns a sign-in exception into the consultant's words and its reference code:
    /// a SOAP fault means Panopto answered and refused the account; a reach, security or
    /// timeout failure means the site could not be talked to.
    /// </summary>
    public static (string Message, string Code) SignInFailureMessage(Exception ex, string host)
    {
        // An empty host, as HostOf returns for an unparseable URL, becomes a generic phrase so
        // messages still read.
        host = string.IsNullOrWhiteSpace(host) ? "your Panopto site" : host;
        // Order matters: EndpointNotFoundException and SecurityNegotiationException derive from
        // CommunicationException, and FaultException does too, so CommunicationException must come
        // after them or it would swallow them.
        return ex switch
        {
            FaultException => ($"Panopto did not accept that username and password. If you normally sign in to Panopto through your institution's own login page, this account may not have a Panopto password.", ErrorCodes.SignInRefused),
            EndpointNotFoundException => ($"Capture Start could not reach Panopto at {host}. Check this PC is on your institution's network, then try again.", ErrorCodes.SignInFailed),
            SecurityNegotiationException => ($"Capture Start could not make a secure connection to {host}.", ErrorCodes.SignInFailed),
            TimeoutException => ($"Panopto at {host} did not answer in time. Please try again.", ErrorCodes.SignInFailed),
            CommunicationException => ($"{host} answered, but not like Panopto's sign-in service. Check the Panopto site in Settings.", ErrorCodes.SignInFailed),
            _ => ($"Capture Start could not sign in to Panopto. Use Copy diagnostics and send the result to whoever supports Capture Start.", ErrorCodes.SignInFailed),
        };
    }
}
