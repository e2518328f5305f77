using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A call as a device sees it: its state and its connections.</summary>
    public class CGenericCCo
    {
        public ECCoState m_ccoState;
        public CGenericConnection[] m_Connections;
    }
}
