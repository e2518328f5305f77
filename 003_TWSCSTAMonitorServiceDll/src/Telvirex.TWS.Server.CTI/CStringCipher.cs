// The strings of the phone transfer requests were kept enciphered (hex of the cipher text) and the key is lost. This is the
// table written again: for each cipher text its callers use, the string their code needs there.
using System;

namespace Telvirex.TWS.Server.CTI
{
    internal static class CStringCipher
    {
        internal static string Decrypt(string hex)
        {
            switch (hex)
            {
                // placeholders of the SOAP TransferCall sent to a Yealink phone
                case "FE2E4BB17CB77F80D049F354B5DE5630": return "_USERNAME_";
                case "AB3E82BF6F8D51E962B45F248654293A": return "_PASSWORD_";
                case "1BC0B41978259800A29FAE6AE096B295": return "_ADDRESS_";
                // type and name of the message event that asks the client plugin to send the request to the phone
                case "76B472D4172B9D6C16CB43A37F136FE277C12123A8ABA7091F7F104380A13B64": return "HttpRequest";
                case "92E2F9B18667EE75B5618C312C5D17C2": return "SendHttpRequest";
                default: throw new ArgumentOutOfRangeException(nameof(hex), hex, "no string for this cipher text");
            }
        }
    }
}
