namespace Zallevia.Pearl.Apim.Rest;

/// <summary>
/// Configuration for the Pearl recorder APIM gateway.
/// Describes how to reach the recorder control API: base URL, endpoint
/// routes and authentication.
/// </summary>
public sealed class PearlGatewayOptions
{
    /// <summary>Set to <c>true</c> to allow live Pearl control actions.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Root URL of the Azure APIM gateway instance.
    /// Example: <c>https://gateway.example/recorders</c>
    ///
    /// This may differ between dev, staging, and production.
    /// </summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Endpoint route definitions for the recorder control API.</summary>
    public PearlEndpointCollection Endpoints { get; set; } = new();

    /// <summary>Authentication configuration for the recorder control API.</summary>
    public PearlAuthOptions Authentication { get; set; } = new();
}

/// <summary>
/// Collection of recorder control API endpoint routes, bound from configuration.
///
/// Placeholders in Path values are substituted at call time by HttpApimPearlClient.
/// </summary>
public sealed class PearlEndpointCollection
{
    /// <summary>
    /// Paths default to empty, so an unconfigured route sends its request to BaseUrl itself, with
    /// trailing slashes trimmed. Status and ListEvents default to GET. The method string is passed
    /// verbatim to HttpMethod.
    /// </summary>
    public PearlEndpointConfig Status     { get; set; } = new() { Method = "GET",  Path = "" };
    public PearlEndpointConfig ListEvents { get; set; } = new() { Method = "GET",  Path = "" };
    /// <summary>
    /// Pause and Resume default to POST. The client always attaches an empty body with a JSON
    /// content type to these, whatever method is configured. Their paths can use both
    /// {deviceAddress} and {eventId}, while Status and ListEvents only supply {deviceAddress}.
    /// </summary>
    public PearlEndpointConfig Pause      { get; set; } = new() { Method = "POST", Path = "" };
    public PearlEndpointConfig Resume     { get; set; } = new() { Method = "POST", Path = "" };
}

/// <summary>HTTP method and path template for a single <see cref="PearlEndpointCollection"/> route.</summary>
public sealed class PearlEndpointConfig
{
    /// <summary>HTTP verb, e.g. "GET" or "POST".</summary>
    public string Method { get; set; } = "GET";

    /// <summary>
    /// Path template appended to <see cref="PearlGatewayOptions.BaseUrl"/>.
    /// Supports placeholders: <c>{deviceAddress}</c>, <c>{eventId}</c>.
    /// </summary>
    public string Path { get; set; } = "";
}

/// <summary>
/// Authentication options for the APIM Pearl gateway.
/// </summary>
public sealed class PearlAuthOptions
{
    /// <summary>
    /// API key header name.
    /// When blank, <c>Ocp-Apim-Subscription-Key</c> (standard APIM header) is used.
    /// </summary>
    public string? HeaderName { get; set; }

    /// <summary>
    /// API key sent in the header when <see cref="Mode"/> is "apiKey".
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Azure AD / Entra tenant ID used in the OAuth token URL template.
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// OAuth2 <em>client ID</em> for the service principal.
    /// Required for <see cref="Mode"/> = "oauthClientCredentials".
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// OAuth2 <em>client secret</em> for the service principal.
    /// Required for <see cref="Mode"/> = "oauthClientCredentials".
    /// </summary>
    public string? ClientSecret { get; set; }

    /// <summary>
    /// OAuth2 scope requested from the token endpoint.
    /// </summary>
    public string? Scope { get; set; }

    /// <summary>
    /// Token endpoint URL for OAuth2 client credentials exchange.
    /// May contain the placeholder <c>{tenantId}</c>.
    /// Required for <see cref="Mode"/> = "oauthClientCredentials".
    /// Example: <c>https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/token</c>
    /// </summary>
    public string? TokenUrl { get; set; }

    /// <summary>
    /// Authentication mode (case-insensitive).
    /// <list type="bullet">
    ///   <item><term>"apiKey"</term> — sends the key in an HTTP header</item>
    ///   <item><term>"oauthClientCredentials"</term> — obtains an OAuth2 Bearer token</item>
    ///   <item><term>any other value, e.g. "None"</term> — no auth headers</item>
    /// </list>
    /// </summary>
    public string Mode { get; set; } = "None";
}
