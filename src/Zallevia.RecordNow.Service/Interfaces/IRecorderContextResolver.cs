using System.Threading;
using System.Threading.Tasks;
using Zallevia.RecordNow.Service.Domain;

namespace Zallevia.RecordNow.Service.Interfaces;

/// <summary>
/// Resolves the LP physical recorder the caller is trying to start a session for, from the origin
/// machine's IP address.
/// </summary>
public interface IRecorderContextResolver
{
    /// <summary>
    /// Resolves the recorder context from the caller IP. The outcome is classified in
    /// <see cref="RecorderResolutionResult"/>.
    /// </summary>
    Task<RecorderResolutionResult> ResolveAsync(
        string? sourceIp,
        bool forceIpCompliance,
        CancellationToken ct = default);
}
