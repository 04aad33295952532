using System.Threading;
using System.Threading.Tasks;
using Zallevia.RecordNow.Service.Domain;

namespace Zallevia.RecordNow.Service.Interfaces;

/// <summary>
/// Resolves the Panopto folder where a LP user's personal RecordNow recordings
/// should be routed.
/// </summary>
public interface IRecordingFolderResolver
{
    /// <summary>
    /// Resolves the target folder for a user's RecordNow recordings from the supplied user identifier.
    /// </summary>
    Task<FolderResolutionResult> ResolveTargetFolderAsync(string? userIdentifier, CancellationToken ct = default);
}
