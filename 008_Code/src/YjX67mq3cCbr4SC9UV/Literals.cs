// Stand-in for the obfuscator's hidden string table of the security controller: its strings are not in the project and are
// not recovered. Every index gives the same placeholder.
namespace YjX67mq3cCbr4SC9UV
{
    internal static class Literals
    {
        internal static string mPL1auOhl4(int index)
        {
            return "hidden";
        }
    }
}
