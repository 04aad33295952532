using Zallevia.Panopto.Service;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Microsoft.Extensions.Options;
using Zallevia.CaptureStart.Desktop.Core.Setup;

namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// The single place the app's <c>PanoptoOptions</c> are shaped.
///
/// Constructed once and held across every operation - this instance owns one
/// <see cref="PanoptoBindingFactory"/> that every service it creates shares.
/// </summary>
public sealed class PanoptoClientFactory : IPanoptoClientFactory
{
    /// <summary>
    /// Shared by every service this instance creates, so making a new factory per call would lose
    /// that sharing.
    /// </summary>
    readonly PanoptoBindingFactory _binding = new();

    /// <summary>Options for one operation against <paramref name="baseUrl"/> with the given login.</summary>
    public static PanoptoOptions OptionsFor(string baseUrl, PanoptoCredentials c) => new()
    {
        BaseUrl = baseUrl,
        RemoteRecorderManagementPath = PanoptoPaths.RemoteRecorderManagement,
        SessionManagementPath = PanoptoPaths.SessionManagement,
        SoapAuthMode = "UsernamePassword",
        Username = c.Username,
        Password = c.Password,
    };

    /// <inheritdoc cref="IPanoptoClientFactory.Sessions"/>
    public ISessionManagementService Sessions(string baseUrl, PanoptoCredentials c) =>
        new SessionManagementService(Options.Create(OptionsFor(baseUrl, c)), _binding);

    /// <inheritdoc cref="IPanoptoClientFactory.Recorders"/>
    public IRemoteRecorderManagementService Recorders(string baseUrl, PanoptoCredentials c) =>
        new RemoteRecorderManagementService(Options.Create(OptionsFor(baseUrl, c)), _binding);
}
