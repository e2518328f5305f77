// Stand-in for the enciphered strings of the phone transfer requests: their key and plain texts are not in the project and
// are not recovered. Every cipher text gives the same placeholder.
namespace Telvirex.TWS.Server.CTI
{
    internal static class CStringCipher
    {
        internal static string Decrypt(string hex)
        {
            return "hidden";
        }
    }
}
