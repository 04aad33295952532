/*
 * Kinds of destination-folder outcome: personal, fallback, or failure.
 */
namespace Zallevia.RecordNow.WebUI.FolderResolution;
public enum DestinationFolderResolutionType
{
    PersonalFolder = 1,
    CatchAll = 2,
    Error = 3
}
