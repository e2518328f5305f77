// The resource strings (Resource1.resx) of the CTI devices, whose file was lost: the action URIs of a consultation call on a Yealink phone.
namespace Telvirex.TWS.Server.CTI
{
    internal static class Resource1
    {
        /// <summary>Hold the call (firmware before 71); the number is dialled by MakeCall after it.</summary>
        internal static string AlcatelT71Call => "http://{USR}:{PWD}@{IP}/cgi-bin/ConfigManApp.com?key=F_HOLD";

        /// <summary>Dial {DN} (firmware 71 and later: the phone holds the current call).</summary>
        internal static string AlcatelT71CallEx => "http://{USR}:{PWD}@{IP}/servlet?key=number={DN}";
    }
}
