/*
 * Reports the current user's identity from the live HTTP request and switches on the configured
 * authentication mode. In Entra mode the values come from claims on the request's principal. In
 * Manual mode they come from a launch context loaded from the session, and its username serves as
 * both display name and UPN. Nothing is cached, so every property read consults the current
 * request again.
 */
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
namespace Zallevia.RecordNow.WebUI.Auth;

public sealed class CurrentUserContext : ICurrentUserContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly AuthenticationSettings _settings;

    private const string ClaimName = "name";
    private const string ClaimEmail = "email";
    private const string ClaimPreferredUsername = "preferred_username";
    private const string ClaimObjectId = "oid";

    public CurrentUserContext(IHttpContextAccessor httpContextAccessor, IOptions<AuthenticationSettings> options)
    {
        _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        _settings = options.Value;
    }

    public AuthenticationMode AuthenticationMode => _settings.Mode;

    /// <summary>
    /// In Manual mode the user counts as signed in whenever a launch context loads from the
    /// session, whatever the principal says.
    /// </summary>
    public bool IsAuthenticated =>
        _settings.Mode == AuthenticationMode.Entra
            ? _httpContextAccessor.HttpContext?.User.Identity?.IsAuthenticated == true
            : ManualSession() is not null;

    public string? DisplayName => _settings.Mode == AuthenticationMode.Entra
        ? GetClaim(ClaimName)
        : ManualSession()?.Username;

    /// <summary>
    /// Manual sessions carry no email or object id, so both are null outside Entra mode.
    /// </summary>
    public string? Email => _settings.Mode == AuthenticationMode.Entra ? GetClaim(ClaimEmail) : null;

    public string? Upn => _settings.Mode == AuthenticationMode.Entra
        ? GetClaim(ClaimPreferredUsername)
        : ManualSession()?.Username;

    public string? ObjectId => _settings.Mode == AuthenticationMode.Entra ? GetClaim(ClaimObjectId) : null;

    private string? GetClaim(string type)
    {
        return _httpContextAccessor.HttpContext?.User.FindFirst(type)?.Value;
    }

    /// <summary>
    /// Returns null when there is no current request.
    /// </summary>
    private BrowserLaunchContext? ManualSession()
    {
        var session = _httpContextAccessor.HttpContext?.Session;
        return session is null ? null : BrowserLaunchContextSession.Load(session);
    }
}
