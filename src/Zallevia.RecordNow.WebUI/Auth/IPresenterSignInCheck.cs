/*
 * Asynchronously checks a username and password and yields a nullable string.
 */
namespace Zallevia.RecordNow.WebUI.Auth;
public interface IPresenterSignInCheck
{
    Task<string?> CheckAsync(string username, string password, CancellationToken ct);
}
