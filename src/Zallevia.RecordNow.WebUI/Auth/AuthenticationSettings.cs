/*
 * Bindable settings that choose between manual and Entra sign-in and carry the OIDC values used in
 * Entra mode.
 */
namespace Zallevia.RecordNow.WebUI.Auth;
public enum AuthenticationMode
{
    Manual = 0,
    Entra = 1
}
public sealed class AuthenticationSettings
{
    public AuthenticationMode Mode { get; set; }
    /// <summary>
    /// When true, AssertEnvironmentSafety accepts Manual mode in the Production environment.
    /// </summary>
    public bool AllowManualLoginInProduction { get; set; }
    /// <summary>
    /// Initialised so that a missing Entra section still yields an object rather than null.
    /// </summary>
    public EntraSettings Entra { get; set; } = new();
}
public sealed class EntraSettings
{
    public string Instance { get; set; } = "https://login.microsoftonline.com/";
    public string TenantId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string CallbackPath { get; set; } = "/signin-oidc";

    /// <summary>
    /// Explicit browser-facing origin (scheme + host) for the WebUI.
    /// </summary>
    public string PublicOrigin { get; set; } = string.Empty;
}
