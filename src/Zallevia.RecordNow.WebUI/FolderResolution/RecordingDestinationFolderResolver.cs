using Zallevia.RecordNow.WebUI.Auth;
namespace Zallevia.RecordNow.WebUI.FolderResolution;
/// <summary>
/// Tells the page where a recording will be saved, from the front end's own settings: the user's
/// personal folder when RecordNow:UsePersonalFolder is on, else the catch-all folder named by
/// RecordNow:DefaultFolderName. The service makes the real choice when it starts the recording.
/// </summary>
public sealed class RecordingDestinationFolderResolver : IRecordingDestinationFolderResolver
{
    public const string DefaultCatchAllFolderName = "Recording Catchall";

    private readonly IConfiguration _configuration;

    public RecordingDestinationFolderResolver(IConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public Task<RecordingDestinationFolderResult> ResolveAsync(ICurrentUserContext currentUser, CancellationToken ct = default)
    {
        var user = currentUser.IsAuthenticated
            ? new[] { currentUser.Upn, currentUser.Email, currentUser.DisplayName }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
            : null;
        if (user is null)
        {
            return Task.FromResult(RecordingDestinationFolderResult.Error("Sign in to see where your recording will be saved."));
        }

        if (_configuration.GetValue<bool>("RecordNow:UsePersonalFolder"))
        {
            return Task.FromResult(RecordingDestinationFolderResult.Personal(user));
        }

        var folder = _configuration["RecordNow:DefaultFolderName"];
        folder = string.IsNullOrWhiteSpace(folder) ? DefaultCatchAllFolderName : folder.Trim();
        return Task.FromResult(RecordingDestinationFolderResult.CatchAll(
            folder, user, $"Recordings made in this room are saved to the {folder} folder."));
    }
}
