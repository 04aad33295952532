/*
 * Immutable outcome of destination-folder resolution, built through three factories that keep
 * ResolutionType, WasFallback and IsSuccess consistent. Personal and CatchAll both succeed, and
 * CatchAll always marks a fallback and carries a warning. Error fails and carries only a message.
 * None of the factories sets FolderId, so callers have to supply it with a with-expression or an
 * initializer.
 */
namespace Zallevia.RecordNow.WebUI.FolderResolution;
public sealed record RecordingDestinationFolderResult
{
    public const string DefaultCatchAllWarning =
        "We could not find a personal Panopto folder for your account, so this recording will be saved to the Capture Start catch-all folder.";

    public Guid? FolderId { get; init; }
    public string? FolderName { get; init; }
    public DestinationFolderResolutionType ResolutionType { get; init; }
    public bool WasFallback { get; init; }
    public string? WarningMessage { get; init; }
    public string? UserIdentifierUsed { get; init; }
    public string? ErrorMessage { get; init; }
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Uses a fixed display name instead of a real folder name and leaves FolderId null.
    /// </summary>
    public static RecordingDestinationFolderResult Personal(string userIdentifier)
    {
        return new RecordingDestinationFolderResult
        {
            ResolutionType = DestinationFolderResolutionType.PersonalFolder,
            FolderName = "Your personal Panopto folder",
            WasFallback = false,
            UserIdentifierUsed = userIdentifier,
            IsSuccess = true
        };
    }

    public static RecordingDestinationFolderResult CatchAll(
        string folderName,
        string userIdentifier,
        string? warningMessage = null)
    {
        // A null, empty or whitespace warning is replaced by DefaultCatchAllWarning, so a
        // catch-all result always has warning text. For example, passing "  " yields the default
        // message.
        return new RecordingDestinationFolderResult
        {
            ResolutionType = DestinationFolderResolutionType.CatchAll,
            FolderName = folderName,
            WasFallback = true,
            WarningMessage = string.IsNullOrWhiteSpace(warningMessage)
                ? DefaultCatchAllWarning
                : warningMessage,
            UserIdentifierUsed = userIdentifier,
            IsSuccess = true
        };
    }

    public static RecordingDestinationFolderResult Error(string errorMessage)
    {
        return new RecordingDestinationFolderResult
        {
            ResolutionType = DestinationFolderResolutionType.Error,
            ErrorMessage = errorMessage,
            WasFallback = false,
            IsSuccess = false
        };
    }
}
