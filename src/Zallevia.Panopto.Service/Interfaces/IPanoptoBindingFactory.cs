using System.ServiceModel;

namespace Zallevia.Panopto.Service.Interfaces;

/// <summary>Makes the WCF binding every Panopto SOAP client is opened with.</summary>
public interface IPanoptoBindingFactory
{
    BasicHttpBinding CreateBinding();
}
