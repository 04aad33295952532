/*
 * Tests how PanoptoSoapAuth picks credentials from PanoptoOptions and how it derives an SSO auth
 * code. Options builds one set of settings whose identity-provider fields can be switched off, and
 * Sha1 computes the expected code independently. The auth code is the lowercase hex SHA-1 of the
 * user key, '@', the lowercased host of BaseUrl, '|' and the lowercased application key; port and
 * path are left out.
 */
using System.Security.Cryptography;
using System.Text;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service.Tests;

/// <summary>Which credentials PanoptoSoapAuth picks, and the SSO auth code it computes.</summary>
public class PanoptoSoapAuthTests
{
    /// <summary>
    /// The base URL's mixed-case host, port and path check how the auth code reduces it to the bare
    /// lowercase host. Leaving out the identity-provider fields (idp false) forces the password
    /// path.
    /// </summary>
    private static PanoptoOptions Options(string? mode = null, bool idp = true) => new()
    {
        BaseUrl = "https://Panopto.Example:8443/sub/",
        SoapAuthMode = mode,
        Username = "api-user",
        Password = "api-pass",
        IdentityProviderInstanceName = idp ? "Idp" : null,
        IdentityProviderApplicationKey = idp ? "APP-KEY" : null,
        SsoAdminUserName = idp ? "admin" : null,
    };

    /// <summary>
    /// Hashes the UTF-8 bytes and writes lowercase hex, the form the auth codes below are compared
    /// against.
    /// </summary>
    private static string Sha1(string text)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    [Fact]
    public void The_default_mode_prefers_sso_when_the_identity_provider_is_set_up_and_falls_back_to_the_password()
    {
        var sso = PanoptoSoapAuth.FromOptions(Options());
        // In SSO the user key joins the identity provider instance and the admin user name with a
        // backslash, and no password is sent.
        Assert.Equal(@"Idp\admin", sso.UserKey);
        Assert.Null(sso.Password);
        Assert.Equal(Sha1(@"Idp\admin@panopto.example|app-key"), sso.AuthCode);

        var password = PanoptoSoapAuth.FromOptions(Options(idp: false));
        // Without the identity-provider fields the default mode falls back to Username and
        // Password with no auth code.
        Assert.Equal(("api-user", "api-pass", (string?)null), (password.UserKey, password.Password, password.AuthCode));
    }

    [Fact]
    public void Explicit_modes_override_the_default()
    {
        var options = Options("usernamepassword");
        // SoapUsername, once set, is taken in place of Username even when it is empty.
        options.SoapUsername = "";
        var password = PanoptoSoapAuth.FromOptions(options);
        Assert.Equal(("", "api-pass", (string?)null), (password.UserKey, password.Password, password.AuthCode));

        Assert.NotNull(PanoptoSoapAuth.FromOptions(Options("SsoAuthCode")).AuthCode);
        // Asking for SSO outright without the identity-provider fields throws, where the default
        // mode would have fallen back to the password.
        Assert.Throws<InvalidOperationException>(() => PanoptoSoapAuth.FromOptions(Options("SsoAuthCode", idp: false)));
    }

    [Fact]
    public void A_per_user_auth_code_needs_a_user_key_and_the_application_key()
    {
        var auth = PanoptoSoapAuth.FromSsoForUser("jdoe", Options());
        // For a given user the key is taken as given, and the code is built from that key and the
        // application key.
        Assert.Equal(("jdoe", Sha1("jdoe@panopto.example|app-key")), (auth.UserKey, auth.AuthCode));

        // A blank user key is refused with ArgumentException, and missing identity-provider
        // settings with InvalidOperationException.
        Assert.Throws<ArgumentException>(() => PanoptoSoapAuth.FromSsoForUser(" ", Options()));
        Assert.Throws<InvalidOperationException>(() => PanoptoSoapAuth.FromSsoForUser("jdoe", Options(idp: false)));
    }
}
