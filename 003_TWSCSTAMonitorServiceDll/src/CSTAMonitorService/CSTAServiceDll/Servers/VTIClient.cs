/*
 * Holds a client's numeric ID, a device string and a VTI monitor callback, and writes a ClTrace
 * line when an instance is created and when it is finalized.
 */
using System;

using TWS_Logger;
using TWS_Interfaces;

using TWS_Context;
using TWS_Database;

using Telvirex.TWS.Server.VTI;

namespace Telvirex.TWS.Server.CTI
{
    public class VTIClient    
    {
        public int ID;
        public String szDevice;
        public VTIMonitorEventCallBack VTIMonitorCallBack;

        /// <summary>
        /// Only ID is set here, so szDevice and VTIMonitorCallBack stay null until a caller assigns
        /// them.
        /// </summary>
        public VTIClient(int ID)
        {
            ClTrace.WriteLine("new VTIClient ({0})",ID);
            this.ID = ID;
            
        }

        /// <summary>
        /// The garbage collector decides when this finalizer runs, so the "free" trace can appear
        /// long after the last use of the client.
        /// </summary>
        ~VTIClient()
        {
            ClTrace.WriteLine("free VTIClient ({0})", ID);
        }
    
    
    }
}
