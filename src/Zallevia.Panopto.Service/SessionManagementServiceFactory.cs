using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Microsoft.Extensions.Options;

namespace Zallevia.Panopto.Service;

/// <summary>
/// CreateWithCredentials stores the key and password as given, with no blank check.
/// CreateWithSsoUserAuth throws on a blank key, or when BaseUrl or IdentityProviderApplicationKey
/// is null.
/// </summary>
public sealed class SessionManagementServiceFactory : ISessionManagementServiceFactory
{
    private readonly PanoptoOptions _options;
    private readonly IPanoptoBindingFactory _bindingFactory;

    public SessionManagementServiceFactory(
        IOptions<PanoptoOptions> options,
        IPanoptoBindingFactory bindingFactory)
    {
        // The options value is read once here, and a null wrapper or a null Value both throw.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _bindingFactory = bindingFactory ?? throw new ArgumentNullException(nameof(bindingFactory));
    }

    /// <summary>
    /// Builds a service using explicit username/password credentials (SoapClientCredentials path).
    /// </summary>
    public ISessionManagementService CreateWithCredentials(string userKey, string password) =>
        new SessionManagementService(PanoptoSoapAuth.FromCredentials(userKey, password), _options, _bindingFactory, null);

    /// <summary>
    /// Builds a service using WbId SSO auth for a specific user key (no password), when IdP options are configured.
    /// </summary>
    public ISessionManagementService CreateWithSsoUserAuth(string userKey) =>
        new SessionManagementService(PanoptoSoapAuth.FromSsoForUser(userKey, _options), _options, _bindingFactory, null);
}
