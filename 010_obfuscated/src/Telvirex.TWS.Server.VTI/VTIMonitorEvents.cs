/*
 * Declares two delegate types with the same sender-and-VTIMonitorEventArgs signature, and a
 * two-valued connection-number enum.
 */
using Telvirex.TWS.Server.CTI;

namespace Telvirex.TWS.Server.VTI
{
	public delegate void VTIMonitorEventCallBack(object sender, VTIMonitorEventArgs e);
	public delegate void VTIMonitorEventHandler(object sender, VTIMonitorEventArgs e);

	public enum EConnectionNumber
	{
		c1,
		c2
	}
}
