using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop.Core.Security;

/// <summary>
/// Stores the Panopto password per user with the Windows Data Protection API, bound to the
/// current Windows account (<see cref="DataProtectionScope.CurrentUser"/>) - another Windows
/// account on the same PC cannot read it, and there is no master key to lose.
///
/// Files live in a local <c>credentials</c> folder, one per user, named by a hash of the user
/// name so an unusual username cannot produce an unsafe file name.
/// </summary>
public sealed class DpapiCredentialStore : ICredentialStore
{
    // Entropy mixed into DPAPI so the blob is bound to this application, not merely to the
    // Windows account. Fixed because changing it would orphan every stored credential.
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zallevia.CaptureStart.Desktop.v2.credential");

    readonly ILogger<DpapiCredentialStore> _log;
    readonly string? _directory;

    public DpapiCredentialStore(ILogger<DpapiCredentialStore> log, string? directory = null)
    {
        _log = log;
        _directory = directory;
    }

    string PathFor(string username)
    {
        // A hash keeps the file name safe for any username, including path characters.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(username.ToLowerInvariant())));
        // The hash is taken over the lower-cased name, so "JSmith" and "jsmith" share one file;
        // the first 32 hex characters (128 bits of the digest) name it.
        return System.IO.Path.Combine(_directory ?? AppPaths.CredentialsDir, name[..32] + ".bin");
    }

    public void SavePassword(string username, string password)
    {
        try
        {
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser);
            // Overwrites any earlier file for this user, so saving again replaces the old password
            // rather than adding a second.
            File.WriteAllBytes(PathFor(username), protectedBytes);
            _log.LogInformation("Stored credential for {User} (DPAPI, CurrentUser).", username);
        }
        catch (Exception ex)
        {
            // A failed save is logged and swallowed: sign-in still succeeds, the password just is
            // not remembered.
            _log.LogWarning(ex, "Could not store credential for {User}.", username);
        }
    }

    public string? LoadPassword(string username)
    {
        var path = PathFor(username);
        if (!File.Exists(path)) return null;
        try
        {
            // Fails when the file was written under another Windows account, with different
            // entropy, or is damaged.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read stored credential for {User}; discarding it.", username);
            // An unreadable file is deleted so the next load does not fail the same way again.
            Clear(username);
            return null;
        }
    }

    /// <summary>
    /// Only checks that the file exists; it may still fail to decrypt in LoadPassword.
    /// </summary>
    public bool HasPassword(string username) => File.Exists(PathFor(username));

    public void Clear(string username)
    {
        try
        {
            var path = PathFor(username);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not clear credential for {User}.", username);
        }
    }
}
