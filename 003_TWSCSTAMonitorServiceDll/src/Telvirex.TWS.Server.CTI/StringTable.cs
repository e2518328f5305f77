// Stand-in for the obfuscator's hidden string table of the CTI part: its strings are not in the project and are not
// recovered. Every index gives the same placeholder.
namespace Telvirex.TWS.Server.CTI
{
    internal static class StringTable
    {
        internal static string Get(int id)
        {
            return "hidden";
        }
    }
}
