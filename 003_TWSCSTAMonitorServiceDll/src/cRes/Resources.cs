// Stand-in for the obfuscator's hidden resource strings of the CTI part: its strings are not in the project and are not
// recovered. Every index gives the same placeholder.
namespace cRes
{
    internal static class Resources
    {
        internal static string getResourceString(int id)
        {
            return "hidden";
        }
    }
}
