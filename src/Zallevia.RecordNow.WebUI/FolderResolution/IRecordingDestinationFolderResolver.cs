/*
 * Contract for choosing the destination folder for the current user's recording.
 */
using Zallevia.RecordNow.WebUI.Auth;
namespace Zallevia.RecordNow.WebUI.FolderResolution;
public interface IRecordingDestinationFolderResolver
{
    Task<RecordingDestinationFolderResult> ResolveAsync(
        ICurrentUserContext currentUser,
        CancellationToken ct = default);
}
