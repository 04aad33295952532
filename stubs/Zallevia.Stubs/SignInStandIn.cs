// Stands in for the Microsoft Entra sign-in service (a plain stand-in, not a rebuild): OpenID Connect
// discovery and signing keys for one tenant, an authorize endpoint that signs in the configured
// stand-in user, and a token endpoint that redeems its codes and refresh tokens for signed tokens.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Zallevia.Stubs;

public static class SignInStandIn
{
    private sealed record Grant(string ClientId, string RedirectUri, string[] Scopes, string? Nonce, string? Challenge, StubUser User);

    public static void MapSignIn(this WebApplication app, StubData data, string tenantId, string userKey)
    {
        // A key made at start-up: tokens from an earlier run of the stand-in do not validate.
        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("n") };
        var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
        var codes = new ConcurrentDictionary<string, Grant>();
        var refreshTokens = new ConcurrentDictionary<string, Grant>();
        var tokens = new JsonWebTokenHandler();
        string Authority(HttpRequest r) => $"{r.Scheme}://{r.Host}/{tenantId}/v2.0";
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/{tenantId}";

        app.MapGet($"/{tenantId}/v2.0/.well-known/openid-configuration", (HttpRequest r) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Authority(r),
            ["authorization_endpoint"] = Base(r) + "/oauth2/v2.0/authorize",
            ["token_endpoint"] = Base(r) + "/oauth2/v2.0/token",
            ["jwks_uri"] = Base(r) + "/discovery/v2.0/keys",
            ["response_types_supported"] = new[] { "code", "id_token", "code id_token" },
            ["response_modes_supported"] = new[] { "query", "form_post" },
            ["subject_types_supported"] = new[] { "pairwise" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            ["scopes_supported"] = new[] { "openid", "profile", "email", "offline_access" },
            ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "client_secret_basic" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["tenant_region_scope"] = "EU",
        }));

        app.MapGet($"/{tenantId}/discovery/v2.0/keys", () => Results.Json(new
        {
            keys = new[] { new { kty = jwk.Kty, use = "sig", kid = jwk.Kid, n = jwk.N, e = jwk.E, alg = "RS256" } },
        }));

        // Signs in the configured user at once, and sends the code back to the redirect address the
        // way the client asked: a form post (the default) or the query string.
        app.MapGet($"/{tenantId}/oauth2/v2.0/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            var user = data.Users.FirstOrDefault(u => string.Equals(u.UserKey, userKey, StringComparison.OrdinalIgnoreCase));
            // Any client id and any absolute redirect address are accepted, and response_type is
            // never read, so a code is always issued; Entra refuses unregistered clients and
            // redirect addresses, and requests without response_type.
            if (string.IsNullOrEmpty(q["client_id"]) || !Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var redirect) || user is null)
            {
                return Results.BadRequest("client_id, an absolute redirect_uri and a configured stand-in user are needed.");
            }

            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            codes[code] = new Grant(q["client_id"]!, redirect.ToString(), Split(q["scope"]), q["nonce"], q["code_challenge"], user);
            var answer = new Dictionary<string, string?> { ["code"] = code, ["state"] = q["state"], ["session_state"] = Guid.NewGuid().ToString() };
            if (q["response_mode"] == "query")
            {
                return Results.Redirect(Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(redirect.ToString(), answer));
            }

            var fields = string.Concat(answer.Where(a => a.Value is not null).Select(a =>
                $"<input type=\"hidden\" name=\"{a.Key}\" value=\"{System.Net.WebUtility.HtmlEncode(a.Value)}\" />"));
            return Results.Content(
                $"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{System.Net.WebUtility.HtmlEncode(redirect.ToString())}\">{fields}</form></body></html>",
                "text/html");
        });

        app.MapPost($"/{tenantId}/oauth2/v2.0/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            Grant? grant;
            switch ((string?)form["grant_type"])
            {
                case "authorization_code" when codes.TryRemove(form["code"].ToString(), out grant):
                    // No client secret is read, here or for refresh tokens, though the discovery
                    // document lists secret methods; Entra authenticates confidential clients at
                    // this endpoint.
                    if (grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"] || !PkceHolds(grant.Challenge, form["code_verifier"]))
                    {
                        return Error("invalid_grant", "The code was issued to another client, redirect address or verifier.");
                    }

                    break;
                // Anyone holding a refresh token gets whatever scopes they ask for, and client_id
                // is not checked; in Entra a refresh token is bound to the client it was issued
                // to.
                case "refresh_token" when refreshTokens.TryGetValue(form["refresh_token"].ToString(), out grant):
                    var asked = Split(form["scope"]);
                    grant = grant with { Scopes = asked.Length > 0 ? asked : grant.Scopes, Nonce = null };
                    break;
                default:
                    return Error("invalid_grant", "Unknown grant, code or refresh token.");
            }

            var now = DateTime.UtcNow;
            var user = grant.User;
            // In this stub sub equals oid, unlike Entra, where sub is pairwise and differs for
            // each application.
            var claims = new Dictionary<string, object>
            {
                ["tid"] = tenantId, ["oid"] = user.UserId.ToString(), ["sub"] = user.UserId.ToString(), ["name"] = user.Name,
                ["preferred_username"] = user.Email, ["email"] = user.Email, ["ver"] = "2.0",
            };
            string Token(string audience, Dictionary<string, object> extra) => tokens.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Authority(r), Audience = audience, IssuedAt = now, NotBefore = now, Expires = now.AddHours(1),
                Claims = claims.Concat(extra).ToDictionary(c => c.Key, c => c.Value),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });

            // An access token is issued for the first resource named in the scopes, carrying the
            // scope names asked of it; an ID token when openid was asked.
            var resource = grant.Scopes.Where(s => s.Contains('/')).Select(s => s[..s.LastIndexOf('/')]).FirstOrDefault();
            var answer = new Dictionary<string, object>
            {
                ["token_type"] = "Bearer", ["expires_in"] = 3600, ["ext_expires_in"] = 3600, ["scope"] = string.Join(' ', grant.Scopes),
                ["client_info"] = Base64UrlEncoder.Encode(JsonSerializer.Serialize(new { uid = user.UserId, utid = tenantId })),
            };
            if (resource is not null)
            {
                // A v2.0 access token names the API's client id, not its api:// application id URI.
                answer["access_token"] = Token(resource.StartsWith("api://") ? resource["api://".Length..] : resource, new()
                {
                    ["azp"] = grant.ClientId,
                    ["scp"] = string.Join(' ', grant.Scopes.Where(s => s.StartsWith(resource + "/")).Select(s => s[(resource.Length + 1)..])),
                });
            }

            if (grant.Scopes.Contains("openid"))
            {
                var id = new Dictionary<string, object>();
                if (grant.Nonce is not null) id["nonce"] = grant.Nonce;
                answer["id_token"] = Token(grant.ClientId, id);
            }

            // This stub also returns a refresh token whenever it issues an access token; Entra's
            // v2.0 endpoint returns one only when offline_access was asked.
            if (grant.Scopes.Contains("offline_access") || resource is not null)
            {
                var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                refreshTokens[refresh] = grant;
                answer["refresh_token"] = refresh;
            }

            return Results.Json(answer);
        });
    }

    private static string[] Split(string? scopes) => (scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static bool PkceHolds(string? challenge, string? verifier)
        => challenge is null
            || verifier is not null && challenge == Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static IResult Error(string error, string description)
        => Results.Json(new { error, error_description = description }, statusCode: StatusCodes.Status400BadRequest);
}
