/*
 * Read-only view of the signed-in user's identity and the authentication mode it was obtained
 * under.
 */
namespace Zallevia.RecordNow.WebUI.Auth;
public interface ICurrentUserContext
{
    bool IsAuthenticated { get; }
    string? DisplayName { get; }
    string? Email { get; }
    string? Upn { get; }
    string? ObjectId { get; }
    AuthenticationMode AuthenticationMode { get; }
}
