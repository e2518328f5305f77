// Stand-in for the obfuscator's hidden string table of the CTI part: its strings are not in the project and are not
// recovered. Every index gives the same placeholder.
namespace wt7OF71Ow5hnh6mdUK
{
    internal static class I4R3e6uKdjL0Sk7TDQ
    {
        internal static string kHSvAkR9WQ(int id)
        {
            return "hidden";
        }
    }
}
