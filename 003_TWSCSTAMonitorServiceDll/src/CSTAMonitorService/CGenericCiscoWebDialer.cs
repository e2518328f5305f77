/*
 * Fetches the Cisco WebDialer profile for the PBX account once, then, given a calling line number,
 * finds which phone device in that profile carries the line and traces it. The service proxy, the
 * credentials and the profile are static, so every CCiscoOpenCall shares what the first
 * constructor fetched.
 */
using System;
using TWS_Constants;

using Telvirex.TWS.GenericClass;
using TWS_Context;
using System.Data.SqlClient;
using TWS_Database;


using Telvirex.TWS.Server.TWS_CiscoWebDialer;

namespace Telvirex.TWS.Server.CTI
{
    public class CCiscoOpenCall
    {
        static WebdialerSoap    m_ciscoWebDialerService;
        static Credential       m_credential;

        static GetConfigResponse m_ConfigResponse;

        public CCiscoOpenCall(CProvider gp)
        {
            // Runs only while the service or the profile is unset, so later instances built with a
            // different CProvider keep the first provider's address and account.
            if ( m_ciscoWebDialerService == null || m_ConfigResponse == null )
            {
                m_ciscoWebDialerService = new WebdialerSoap();
                // Puts the PBX IP address in place of every "///" in the proxy's URL.
                m_ciscoWebDialerService.Url = m_ciscoWebDialerService.Url.Replace("///", gp.m_pbxLink.Ip);
                m_credential = new Credential();
                m_credential.userID         = gp.m_pbxLink.Username;
                m_credential.password       = gp.m_pbxLink.Password;
                m_ConfigResponse            = m_ciscoWebDialerService.getProfileSoap(m_credential, m_credential.userID);
            }
        }

        public void MakeCall( string szFrom, string szTo)
        {
            UserProfile userprofile     = new UserProfile();
            userprofile.lineNumber      = szFrom;
            userprofile.supportEM       = false;
            userprofile.user            = m_credential.userID;
            

            // This is a substring match with no break, so the last device with any line containing
            // szFrom wins; for example, "12" also matches "3120".
            foreach ( WDDeviceInfo device in m_ConfigResponse.deviceInfoList )
            {
                foreach (String szLine in device.lines)
                {
                    if (szLine.IndexOf(userprofile.lineNumber) >= 0 )
                    {
                        userprofile.deviceName = device.deviceName;
                    }
                }
            }
            TWS_Logger.ClTrace.WriteLine("CCiscoOpenCall.MakeCall {0} to {1}: device {2}", szFrom, szTo, userprofile.deviceName);
        }

    }
 
}
