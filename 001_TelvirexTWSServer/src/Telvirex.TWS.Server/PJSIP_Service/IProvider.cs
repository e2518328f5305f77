/*
 * Extends the generic provider contract with a settable, untyped provider key.
 */
using Telvirex.TWS.GenericClass;
using TWS_Logger;

namespace Telvirex.TWS.Server
{
    public interface IProvider : IGenericProvider
    {
        object m_providerKey { get; set; }
    }
}
