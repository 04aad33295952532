/*
 * Startup guards that reject inconsistent authentication configuration by throwing
 * InvalidOperationException. AssertEnvironmentSafety blocks Manual sign-in in the Production
 * environment unless it is explicitly allowed. AssertApiAuthenticationConsistency requires Entra
 * sign-in and at least one non-blank scope when API calls use Entra, and returns the API mode in
 * effect.
 */
namespace Zallevia.RecordNow.WebUI.Auth;
public static class AuthenticationValidator
{
    public const string ProductionEnvironmentName = "Production";

    /// <summary>
    /// Each early return is a permitted case, so the throw is reached only for Manual mode, an
    /// environment named Production in any letter case, and the override off. For example,
    /// "production" with Manual and the override false throws, while "Test" returns.
    /// </summary>
    public static void AssertEnvironmentSafety(string environmentName, AuthenticationSettings settings)
    {
        if (settings.Mode != AuthenticationMode.Manual)
            return;
        if (!string.Equals(environmentName, ProductionEnvironmentName, StringComparison.OrdinalIgnoreCase))
            return;
        if (settings.AllowManualLoginInProduction)
            return;
        throw new InvalidOperationException(
            "Authentication:Mode=Manual is not permitted when ASPNETCORE_ENVIRONMENT=Production. " +
            "Use Authentication:Mode=Entra with Entra/OIDC credentials (from a secret store) for production deployments, " +
            "or deploy with ASPNETCORE_ENVIRONMENT=Test (or Demo/Staging) for a controlled non-production demonstration. " +
            "To intentionally allow manual login in Production, set Authentication:AllowManualLoginInProduction=true.");
    }

    public static RecordNowApiAuthenticationMode AssertApiAuthenticationConsistency(
        AuthenticationSettings authSettings,
        RecordNowApiSettings apiSettings)
    {
        if (apiSettings.AuthenticationMode != RecordNowApiAuthenticationMode.Entra)
            return apiSettings.AuthenticationMode;
        if (authSettings.Mode != AuthenticationMode.Entra)
            throw new InvalidOperationException(
                "RecordNowApi:AuthenticationMode=Entra requires Authentication:Mode=Entra so the WebUI can acquire a delegated access token for the signed-in user. " +
                "Either set Authentication:Mode=Entra (with Entra/OIDC credentials), or set RecordNowApi:AuthenticationMode=ApiKey.");
        // Null, empty and all-blank arrays fail, but a single non-blank entry among blanks passes,
        // as in ["", "scope-a"].
        if (apiSettings.Scopes is null || apiSettings.Scopes.Length == 0 || apiSettings.Scopes.All(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException(
                "RecordNowApi:AuthenticationMode=Entra requires at least one delegated scope in RecordNowApi:Scopes " +
                "(App Service form: RecordNowApi__Scopes__0=api://<api-client-id>/access_as_user).");
        return RecordNowApiAuthenticationMode.Entra;
    }
}
