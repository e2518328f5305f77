/*
 * Bundles a monitor and an event provider that are supplied together at construction, so code
 * holding a CGenericApplication reaches both through its public fields; the constructor stores
 * them as given, without null checks.
 */
using TWS_Context;
using System.Net.Sockets;
using System.CodeDom;
using System.Security.Policy;
using System.ServiceModel;
using TWS_Database;
using TWS_Constants;
using System.Data.SqlClient;

namespace Telvirex.TWS.GenericClass
{
    public class CGenericApplication
    {

        /// <summary>
        /// Public and writable, so either field can be replaced after construction.
        /// </summary>
        public IGenericMonitor m_genericMonitor;
        public IGenericEventProvider m_genericEventProvider;
        

        /// <summary>
        /// Constructeur qui affecte les objets passés en paramêtre
        /// </summary>
        /// <param name="genericMonitor"></param>
        /// <param name="genericEventProvider"></param>
        public CGenericApplication( IGenericMonitor genericMonitor ,IGenericEventProvider genericEventProvider)
        {
            this.m_genericMonitor = genericMonitor;
            this.m_genericEventProvider = genericEventProvider;
        }
    }
}
