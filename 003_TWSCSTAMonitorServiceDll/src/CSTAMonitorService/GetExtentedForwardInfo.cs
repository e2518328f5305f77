/*
 * Reads a device's forwarding entries by asking the device up to twice and returning the first
 * answer that has fewer than three entries.
 */
using System;
using Telvirex.TWS.GenericClass;

using TWS_Context;

using TWS_Logger;
using TWS_Database;

namespace Telvirex.TWS.Server.CTI
{
    public class CGetExtentedForwardInfo
    {
        const short     DEVICE_QUERY_FORWARDING = 2;

        CGenericDevice  m_GenericDevice;
        CForwardInfo   m_ForwardInfo = new CForwardInfo();
        
        public CGetExtentedForwardInfo(CGenericDevice gd)
        {
            m_GenericDevice = gd;
        }

        public CForwardInfo GetExtentedForwardInfo(CGenericDevice gd)
        {
            Int64 handle = 0;

            // Works on the gd argument, not on the device stored by the constructor.
            gd.QueryDevice(DEVICE_QUERY_FORWARDING, ref handle);

            if (gd.m_forwardInfo.Count < 3 )
            {
                m_ForwardInfo = gd.m_forwardInfo;
                return gd.m_forwardInfo;
            }
                
            
            gd.QueryDevice(DEVICE_QUERY_FORWARDING, ref handle);
            
            if (gd.m_forwardInfo.Count < 3)
            {
                m_ForwardInfo = gd.m_forwardInfo;
                return gd.m_forwardInfo;
            }
                

            // When both answers had three or more entries, returns the last short answer kept by
            // this instance, or the CForwardInfo created with it.
            return m_ForwardInfo;
        }
    }
}
