namespace Zallevia.CaptureStart.Desktop.Core.Security;

/// <summary>
/// Where the Panopto password lives on disk. On Windows the real implementation keeps it
/// under the user's logon key, so a stolen disk image buys nothing; the interface exists so
/// the tests can hold "what we asked the store for" apart from what is really in the store.
///
/// Passwords are stored under the signed-in USERNAME, not under the site. A Panopto
/// instance's domain can change name when the vendor renames the product, which disconnected
/// every existing registration — the username survives a rename, the domain does not.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Keyed by username, not site, so a renamed site domain still finds the stored password.
    /// </summary>
    void SavePassword(string username, string password);
    /// <summary>
    /// Null means nothing is stored for that username, which leaves the journey at SignIn.
    /// </summary>
    string? LoadPassword(string username);
    void Clear(string username);
    bool HasPassword(string username);
}
