using Zallevia.Panopto.Service.Interfaces.ApiWrappers;

namespace Zallevia.Panopto.Service.Interfaces;

/// <summary>Builds a SessionManagement wrapper that acts as one particular Panopto user.</summary>
public interface ISessionManagementServiceFactory
{
    ISessionManagementService CreateWithCredentials(string userKey, string password);

    ISessionManagementService CreateWithSsoUserAuth(string userKey);
}
