// The resource strings (Resources.resx) of the CTI devices, whose file was lost: the action URIs sent to Yealink phones.
namespace Telvirex.TWS.Server.CTI.Properties
{
    internal static class Resources
    {
        /// <summary>Hold key of a Yealink phone, firmware 71 and later.</summary>
        internal static string ylkTelAction => "http://%USERNAME%:%PASSWORD%@%URI%/servlet?key=HOLD";

        /// <summary>Hold key of a Yealink phone, firmware before 71.</summary>
        internal static string ylkTelAction_old => "http://%USERNAME%:%PASSWORD%@%URI%/cgi-bin/ConfigManApp.com?key=F_HOLD";
    }
}
