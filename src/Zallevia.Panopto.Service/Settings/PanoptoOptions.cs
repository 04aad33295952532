namespace Zallevia.Panopto.Service.Settings;

/// <summary>
/// Only SoapAuthMode chooses between password and SSO auth. Any value other than the two named
/// modes acts as blank. BaseUrl must be an absolute URL whenever an auth code is computed, or the
/// Uri constructor throws.
/// </summary>
public sealed class PanoptoOptions
{
    /// <summary>
    /// Tenant base URL. Its host is part of the WbId SSO auth code.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Path to the RemoteRecorderManagement.svc endpoint, relative to the tenant BaseUrl.
    /// Use this verbatim, including any /Panopto/ site prefix.
    /// Example: "Panopto/PublicAPI/4.6/RemoteRecorderManagement.svc"
    /// </summary>
    public string? RemoteRecorderManagementPath { get; set; }

    /// <summary>
    /// Path to the SessionManagement.svc endpoint, relative to the tenant BaseUrl.
    /// Use this verbatim, including any /Panopto/ site prefix.
    /// Example: "Panopto/PublicAPI/4.6/SessionManagement.svc"
    /// </summary>
    public string? SessionManagementPath { get; set; }

    /// <summary>Path to UserManagement.svc, relative to the tenant BaseUrl.</summary>
    public string UserManagementPath { get; set; } = "Panopto/PublicAPI/4.2/UserManagement.svc";

    /// <summary>
    /// Username for SoapClientCredentials when no IdP options are configured,
    /// and fallback for SoapUsername.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Password that accompanies Username, and fallback for SoapPassword.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// In default mode, all three must be non-blank for SSO to be chosen. SsoAuthCode mode rejects
    /// only null, so an empty string passes there. FromSsoForUser needs only
    /// IdentityProviderApplicationKey and BaseUrl.
    /// </summary>
    public string? IdentityProviderInstanceName { get; set; }
    public string? IdentityProviderApplicationKey { get; set; }
    public string? SsoAdminUserName { get; set; }
    public string EmailDomain { get; set; } = "";

    /// <summary>
    /// SOAP auth mode: "UsernamePassword", "SsoAuthCode", or blank.
    /// "" (default) — uses WbId SSO auth if the three IdP options are filled in;
    ///                falls back to SoapClientCredentials otherwise. Safe default.
    /// "UsernamePassword" — always uses SoapClientCredentials, ignoring IdP options.
    /// "SsoAuthCode" — always uses WbId auth, throws if IdP options are missing.
    /// </summary>
    public string? SoapAuthMode { get; set; }

    /// <summary>
    /// SOAP username — used when SoapAuthMode == "UsernamePassword".
    /// Falls back to Username if not set.
    /// </summary>
    public string? SoapUsername { get; set; }

    /// <summary>
    /// SOAP password — used when SoapAuthMode == "UsernamePassword".
    /// Falls back to Password if not set.
    /// </summary>
    public string? SoapPassword { get; set; }

    /// <summary>
    /// Skips TLS certificate validation for SOAP HTTPS connections. Dev/self-signed certs only.
    /// NEVER set to true in production.
    /// </summary>
    public bool AllowInvalidServerCertificate { get; set; }
}
