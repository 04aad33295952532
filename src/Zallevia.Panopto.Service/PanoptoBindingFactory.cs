/*
 * Creates the HTTPS transport-security SOAP binding for Panopto clients. It uses 50 MiB message
 * and buffer limits, a 10 MiB buffer pool and maximal reader quotas. Send and receive timeouts are
 * 2 and 5 minutes, and open and close timeouts are 30 seconds.
 */
using System.ServiceModel;
using Zallevia.Panopto.Service.Interfaces;

namespace Zallevia.Panopto.Service;

public sealed class PanoptoBindingFactory : IPanoptoBindingFactory
{
    public BasicHttpBinding CreateBinding()
    {
        return new BasicHttpBinding(BasicHttpSecurityMode.Transport)
        {
            MaxReceivedMessageSize = 50 * 1024 * 1024,
            MaxBufferSize = 50 * 1024 * 1024,
            MaxBufferPoolSize = 10 * 1024 * 1024,
            SendTimeout = TimeSpan.FromMinutes(2),
            ReceiveTimeout = TimeSpan.FromMinutes(5),
            OpenTimeout = TimeSpan.FromSeconds(30),
            CloseTimeout = TimeSpan.FromSeconds(30),
            ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
        };
    }
}
