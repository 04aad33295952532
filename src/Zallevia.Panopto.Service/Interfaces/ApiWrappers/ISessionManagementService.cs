using SessionManagement;

namespace Zallevia.Panopto.Service.Interfaces.ApiWrappers;

/// <summary>The session side of Panopto: sessions, and the folders recordings go into.</summary>
public interface ISessionManagementService : IDisposable
{
    /// <summary>The sessions with that id: one, or none when Panopto does not know it.</summary>
    Session[] GetSessionById(Guid sessionId);

    /// <summary>Every session in the window, read page by page.</summary>
    Session[] GetSessionsInDateRange(DateTime fromUtc, DateTime toUtc);

    /// <summary>True when the two spans share any time; spans that only touch do not overlap.</summary>
    bool IsOverlap(DateTime firstStart, DateTime firstEnd, DateTime secondStart, DateTime secondEnd);

    /// <summary>The signed-in user's personal folder, or null when the user or the folder is not found.</summary>
    Folder? GetPersonalFolder();

    /// <summary>The first folders the signed-in user may create sessions in, at most maxResults.</summary>
    Folder[] GetCreatorFolders(int maxResults);
}
