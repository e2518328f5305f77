using Telvirex.TWS.GenericClass;
using Telvirex.TWS.GenericServices;
using Telvirex.TWS.Logger;

namespace Telvirex.TWS.Server
{
    public interface IProvider : IGenericProvider
    {
        object m_providerKey { get; set; }
    }
}
