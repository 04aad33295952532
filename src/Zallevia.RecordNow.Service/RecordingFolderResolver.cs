/*
 * Decides which Panopto folder a new recording goes into. When personal folders are disabled, it
 * returns the configured default folder. Otherwise it turns the user identifier into a Panopto
 * user key through an optional format template, opens a session-management client authenticated as
 * that user, and asks it for the user's personal folder. Each failure, from a missing identity to
 * a failed SOAP call, comes back as a distinct FolderResolutionResult rather than an exception.
 */
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Settings;
using Zallevia.RecordNow.Service.Domain;
using Zallevia.RecordNow.Service.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.Service;

public sealed class RecordingFolderResolver : IRecordingFolderResolver
{
    private readonly ISessionManagementServiceFactory _factory;
    private readonly RecordNowOptions _options;
    private readonly ILogger<RecordingFolderResolver> _log;

    public RecordingFolderResolver(
        ISessionManagementServiceFactory factory,
        IOptions<RecordNowOptions> options,
        ILogger<RecordingFolderResolver> log)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _log     = log     ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<FolderResolutionResult> ResolveTargetFolderAsync(
        string userIdentifier,
        CancellationToken ct = default)
    {
        // The default folder is returned as configured, without checking that it exists in
        // Panopto.
        if (!_options.UsePersonalFolder)
        {
            _log.LogDebug("[FolderResolver] UsePersonalFolder=false — returning DefaultFolderId as explicit dev/test fallback.");
            return Task.FromResult(FolderResolutionResult.DefaultFallback(_options.DefaultFolderId, _options.DefaultFolderName));
        }

        if (string.IsNullOrWhiteSpace(userIdentifier))
        {
            _log.LogWarning("[FolderResolver] User identity is missing; cannot resolve personal folder.");
            return Task.FromResult(FolderResolutionResult.UserIdentityMissing());
        }

        string userKey;
        // string.Format throws when the template is malformed or refers to a placeholder beyond
        // {0}, for example "{1}" with one argument. That is reported as a configuration error
        // rather than thrown.
        try
        {
            userKey = BuildUserKey(userIdentifier);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[FolderResolver] Failed to build userKey from identifier '{User}': {Error}",
                userIdentifier, ex.Message);
            return Task.FromResult(FolderResolutionResult.ConfigurationError(ex.Message));
        }

        // The early results come from Task.FromResult and only this path awaits Panopto, so the
        // public method itself is not async.
        return ResolvePersonalFolderAsync(userKey);
    }

    private async Task<FolderResolutionResult> ResolvePersonalFolderAsync(string userKey)
    {
        _log.LogInformation("[FolderResolver] Resolving personal Panopto folder for userKey='{UserKey}'.", userKey);

        try
        {
            // The client is created per call for this user's key and disposed when the try block
            // exits, including on the failure paths.
            using var sessions = _factory.CreateWithSsoUserAuth(userKey);
            var folder = sessions.GetPersonalFolder();

            if (folder is null)
            {
                _log.LogWarning(
                    "[FolderResolver] No personal folder found for userKey='{UserKey}'. " +
                    "Verify the user has logged into Panopto and the userKey format is correct.",
                    userKey);
                return FolderResolutionResult.PersonalFolderNotFound(userKey);
            }

            _log.LogInformation(
                "[FolderResolver] Resolved personal folder '{FolderName}' ({FolderId}) for userKey='{UserKey}'.",
                folder.Name, folder.Id, userKey);

            return FolderResolutionResult.Resolved(folder.Id, folder.Name ?? string.Empty);
        }
        catch (InvalidOperationException ex)
        {
            _log.LogWarning(ex,
                "[FolderResolver] SSO configuration error resolving folder for '{UserKey}': {Error}",
                userKey, ex.Message);
            return FolderResolutionResult.ConfigurationError(ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "[FolderResolver] Panopto SOAP call failed resolving personal folder for '{UserKey}'.",
                userKey);
            return FolderResolutionResult.PanoptoLookupFailed(userKey);
        }
    }

    /// <summary>
    /// Builds the Panopto userKey by applying the <c>PersonalFolderUserKeyTemplate</c> option
    /// to the authenticated user's identifier.
    /// </summary>
    private string BuildUserKey(string userIdentifier)
    {
        var template = _options.PersonalFolderUserKeyTemplate;
        // A blank template leaves the identifier unchanged; otherwise {0} is replaced, so template
        // u-{0} with identifier abc gives u-abc.
        return string.IsNullOrWhiteSpace(template) ? userIdentifier : string.Format(template, userIdentifier);
    }
}
