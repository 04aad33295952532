using System.Security.Cryptography;

namespace Zallevia.RecordNow.Api.Middleware;

/// <summary>
/// Configuration for the RecordNow API's API key authentication scheme.
///
/// In production the API key MUST be provided via configuration / application
/// settings, e.g. <c>Auth__ApiKey</c> in an environment variable or a Key Vault
/// reference in App Service. Never commit a real key to source.
/// </summary>
public sealed class ApiKeyOptions
{
    /// <summary>The expected value of the <c>X-Api-Key</c> header.</summary>
    public string ApiKey { get; set; } = string.Empty;
}

/// <summary>
/// Configuration for the <c>/swagger</c> Swagger UI surface.
/// </summary>
public sealed class SwaggerOptions
{
    /// <summary>Enable the Swagger UI surface in the Production environment.</summary>
    public bool EnableInProduction { get; set; }
}
