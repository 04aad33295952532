using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service;

/// <summary>
/// Opens WCF clients on the site's Panopto services and runs one call on each, shared by the
/// service wrappers.
/// </summary>
internal static class PanoptoSoapChannel
{
    /// <summary>A channel factory for the service at <paramref name="path"/> under the site's BaseUrl.</summary>
    public static ChannelFactory<TChannel> Factory<TChannel>(
        PanoptoOptions options, IPanoptoBindingFactory bindingFactory, string path)
    {
        var factory = new ChannelFactory<TChannel>(
            bindingFactory.CreateBinding(),
            PanoptoEndpointBuilder.BuildEndpoint(options.BaseUrl!, path));
        ApplyCertificatePolicy(factory.Credentials, options);
        return factory;
    }

    /// <summary>
    /// AllowInvalidServerCertificate switches off the server certificate check of this client only;
    /// ServicePointManager does not reach WCF on .NET.
    /// </summary>
    public static void ApplyCertificatePolicy(ClientCredentials credentials, PanoptoOptions options)
    {
        if (!options.AllowInvalidServerCertificate)
        {
            return;
        }

        credentials.ServiceCertificate.SslCertificateAuthentication = new X509ServiceCertificateAuthentication
        {
            CertificateValidationMode = X509CertificateValidationMode.None,
            RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
        };
    }

    /// <summary>Runs one call on a fresh channel, closing it after success and aborting it after a failure.</summary>
    public static T Invoke<TChannel, T>(ChannelFactory<TChannel> factory, Func<TChannel, T> call)
    {
        var channel = factory.CreateChannel();
        return Invoke((ICommunicationObject)channel!, _ => call(channel));
    }

    public static T Invoke<TClient, T>(TClient client, Func<TClient, T> call)
        where TClient : ICommunicationObject
    {
        try
        {
            var result = call(client);
            client.Close();
            return result;
        }
        catch
        {
            client.Abort();
            throw;
        }
    }
}
