using System.Security.Cryptography;
using System.Text;

namespace Zallevia.Panopto.Service.Settings;

/// <summary>
/// Resolved SOAP authentication for Panopto API calls.
/// Either Password is set (SoapClientCredentials path) or AuthCode is set (WbId SSO path).
/// UserKey is always set and must accompany whichever secret is present.
/// </summary>
public sealed class PanoptoSoapAuth
{
    /// <summary>
    /// This is empty when no username is configured in credentials mode, and Password may then be
    /// null too.
    /// </summary>
    public string UserKey { get; private init; } = "";
    public string? Password { get; private init; }
    public string? AuthCode { get; private init; }

    /// <summary>
    /// The private constructor and private init setters limit creation to the factory methods and
    /// keep values fixed once built.
    /// </summary>
    private PanoptoSoapAuth() { }

    /// <summary>
    /// Builds auth using WbId SSO AuthCode for an arbitrary user key, deriving the
    /// IdP app-key from PanoptoOptions. No password is stored on the resulting object.
    /// Throws InvalidOperationException if the required options are not configured.
    /// </summary>
    public static PanoptoSoapAuth FromSsoForUser(string userKey, PanoptoOptions options)
    {
        // Blank keys are rejected here, while FromCredentials and FromOptions accept them.
        if (string.IsNullOrWhiteSpace(userKey))
            throw new ArgumentException("userKey cannot be blank.", nameof(userKey));

        // Only null is checked here. An empty or relative URL throws UriFormatException later, in
        // ComputeAuthCode.
        var baseUrl = options.BaseUrl
            ?? throw new InvalidOperationException("Panopto:BaseUrl is required for SSO user auth.");
        var appKey = options.IdentityProviderApplicationKey
            ?? throw new InvalidOperationException("Panopto:IdentityProviderApplicationKey is required for personal-folder resolution. Configure it or set RecordNow:UsePersonalFolder=false.");

        return new PanoptoSoapAuth
        {
            UserKey = userKey,
            AuthCode = ComputeAuthCode(userKey, baseUrl, appKey),
        };
    }

    /// <summary>Builds auth using explicit username/password (SoapClientCredentials path).</summary>
    public static PanoptoSoapAuth FromCredentials(string userKey, string password) =>
        new() { UserKey = userKey, Password = password };

    /// <summary>
    /// Lower-case hex SHA-1 of "{userKey}@{host}|{appKey}" where host and appKey are lower-cased.
    /// </summary>
    private static string ComputeAuthCode(string userKey, string baseUrl, string applicationKey)
    {
        // Only the host is hashed, so the scheme, port and path in BaseUrl do not change the code.
        var host = new Uri(baseUrl).Host.ToLowerInvariant();
        var rawInput = $"{userKey}@{host}|{applicationKey.ToLowerInvariant()}";
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(rawInput));
        // SHA-1 gives 20 bytes, which is 40 hex characters. ToHexString returns upper case, hence
        // the lower-casing.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Builds auth from PanoptoOptions, honouring SoapAuthMode.
    ///
    /// "UsernamePassword" — explicit username/password via SoapClientCredentials.
    /// "SsoAuthCode" — WbId RequestSessionAuth with IdP application key.
    /// "" (default)  — uses SsoAuthCode if IdP options are present, else credentials. Safe fallback.
    /// </summary>
    public static PanoptoSoapAuth FromOptions(PanoptoOptions options)
    {
        // The mode is matched ignoring case, and null, blank or any unrecognised value takes the
        // default path.
        var mode = options.SoapAuthMode;

        // Explicit SoapClientCredentials request
        if (string.Equals(mode, "UsernamePassword", StringComparison.OrdinalIgnoreCase))
        {
            // ?? falls back only on null, so an empty SoapUsername is used as it is rather than
            // Username.
            return new PanoptoSoapAuth
            {
                UserKey = options.SoapUsername ?? options.Username ?? "",
                Password = options.SoapPassword ?? options.Password,
            };
        }

        // Explicit WbId SSO request — IdP options are required
        if (string.Equals(mode, "SsoAuthCode", StringComparison.OrdinalIgnoreCase))
        {
            var instanceName = options.IdentityProviderInstanceName
                ?? throw new InvalidOperationException("Panopto:IdentityProviderInstanceName is required for SsoAuthCode mode.");
            var applicationKey = options.IdentityProviderApplicationKey
                ?? throw new InvalidOperationException("Panopto:IdentityProviderApplicationKey is required for SsoAuthCode mode.");
            var adminUser = options.SsoAdminUserName
                ?? throw new InvalidOperationException("Panopto:SsoAdminUserName is required for SsoAuthCode mode.");

            // The user key is the instance and the admin joined by a backslash, e.g. MyIdp\admin.
            var userKey = $@"{instanceName}\{adminUser}";
            return new PanoptoSoapAuth
            {
                UserKey = userKey,
                AuthCode = ComputeAuthCode(userKey, options.BaseUrl!, applicationKey),
            };
        }

        // Default ("") — prefer WbId if IdP options are present, fall back to SoapClientCredentials.
        var idpPresent =
            !string.IsNullOrWhiteSpace(options.IdentityProviderInstanceName) &&
            !string.IsNullOrWhiteSpace(options.IdentityProviderApplicationKey) &&
            !string.IsNullOrWhiteSpace(options.SsoAdminUserName);

        if (idpPresent)
        {
            var instanceName = options.IdentityProviderInstanceName!;
            var applicationKey = options.IdentityProviderApplicationKey!;
            var adminUser = options.SsoAdminUserName!;

            var userKey = $@"{instanceName}\{adminUser}";
            return new PanoptoSoapAuth
            {
                UserKey = userKey,
                AuthCode = ComputeAuthCode(userKey, options.BaseUrl!, applicationKey),
            };
        }

        return new PanoptoSoapAuth
        {
            UserKey = options.Username ?? "",
            Password = options.Password,
        };
    }
}
