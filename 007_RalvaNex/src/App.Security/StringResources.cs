// Stand-in for the obfuscator's hidden string table of the rules controller: its strings are not in the project and are not
// recovered. Every index gives the same placeholder.
namespace App.Security
{
    public static class StringResources
    {
        public static class NativeHelper
        {
            public static string LoadEncryptedString(int index)
            {
                return "hidden";
            }
        }
    }
}
