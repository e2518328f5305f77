using TWS_Database;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A device's forwardings as the PBX reports them.</summary>
    public class CGenericForwardEvent
    {
        public CForwardInfo ForwardInfo;
        /// <summary>The device's number.</summary>
        public string Device;
    }
}
