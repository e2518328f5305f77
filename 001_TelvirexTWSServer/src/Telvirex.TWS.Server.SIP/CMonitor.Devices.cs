namespace Telvirex.TWS.Server.SIP
{
    public partial class CMonitor
    {
        /// <summary>The monitor's devices as the SIP device list (CGenericMonitor.Devices), which creates the SIP devices.</summary>
        public new CDeviceList Devices
        {
            get { return (CDeviceList)base.Devices; }
            set { base.Devices = value; }
        }
    }
}
