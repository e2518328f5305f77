using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A call as a device sees it: its state and its connections.</summary>
    public class CGenericCCo
    {
        /// <summary>The call's id.</summary>
        public string m_ccoId;
        public ECCoType m_ccoType;
        public ECCoState m_ccoState;
        public CGenericConnection[] m_Connections;
        /// <summary>The connection of the call last active at the device.</summary>
        public string m_lastActiveConnexionId;
    }
}
