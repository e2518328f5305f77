using System;

namespace Telvirex.TWS.GenericClass {
   public class ToolsBox {
      /// <summary>
      /// Convert a Byte buffer[] to a string
      /// </summary>
      /// <param name="sByte">a byte buffer</param>
      /// <returns>A string containing the buffer</returns>
      static public string ByteToString(byte[] sByte) {
         // Each byte becomes its decimal text with no separator, so {1,23} and {12,3} both give
         // "123".
         int i;
         string szString = "";
         for (i = 0; i < sByte.Length; i++) {
            szString += sByte[i].ToString();
         }
         return szString;
      }

      /// <summary>
      /// Convert a Byte buffer[] to a string
      /// </summary>
      /// <param name="szString">[out]a string buffer containing the result</param>
      /// <param name="sByte">[in]a byte buffer</param>
      static public void ByteToString(out string szString, ref byte[] sByte) {
         int i;
         szString = "";
         for (i = 0; i < sByte.Length; i++) {
            szString += sByte[i].ToString();
         }
      }

      /// <summary>
      /// sByte must be at least szString.Length long. Characters other than digits, '#' and '*'
      /// leave their byte unchanged. For example, "1#*" gives {1,14,15}.
      /// </summary>
      static public void StringToByte(string szString, ref byte[] sByte) {
         int i;
         for (i = 0; i < szString.Length; i++) {
            if (Char.IsDigit(szString[i]) == true)
               sByte[i] = Byte.Parse(szString[i].ToString());
            else if (szString[i] == '#')
               sByte[i] = 14;
            else if (szString[i] == '*')
               sByte[i] = 15;
         }
      }

      static public void StringToByte2(string szString, ref byte[] sByte) {
         int i;
         char[] aChar;

         aChar = szString.ToCharArray();
         for (i = 0; i < szString.Length; i++) {
            // Unlike StringToByte, this stores the character code, so '5' becomes 53. Other
            // characters leave their byte unchanged.
            if (Char.IsDigit(szString[i]) == true)
               sByte[i] = Convert.ToByte(aChar[i]);
         }
      }
      /// <summary>
      /// Convert una stringa IP in un vettore 
      /// </summary>
      /// <param name="Ip">una stringa IP (es 192.168.0.1)</param>
      /// <param name="pszIp">Byte array rappresentatnte l'IP</param>
      /// <returns>4 ok, -1 errore</returns>
      static public int IpToByte(string Ip, ref byte[] pszIp) {
         int i;
         int p;
         p = 0;
         if (string.IsNullOrEmpty(Ip) == true) {
            return -1;
         }
         for (i = 0; i < 4; i++) {
            int e;
            e = Ip.IndexOf('.', p + 1);
            if (e > 0) {
               pszIp[i] = Convert.ToByte(Ip.Substring(p, e - p));
            } else {
               pszIp[i] = Convert.ToByte(Ip.Substring(p, (Ip.Length - p)));
            }
            p = e + 1;
         }
         return i;
      }

      static public string IpToString(ref byte[] octs) {
         int i;
         string Msg = "";
         // Writes each byte in decimal, joined by dots, for an array of any length.
         for (i = 0; i < octs.Length; i++) {
            Msg += Convert.ToString(Convert.ToString(octs[i]));
            if (i < (octs.Length - 1)) Msg += ".";
         }
         return Msg;
      }

      /// <summary>
      /// Converti una stringa in un buffer con codici compatibili DTMF
      /// </summary>
      static public void StringToDTMF(string szString, ref byte[] sByte) {
         int i;

         // sByte must cover szString.Length. Digits map to 0–9, 'A'–'D' to 10–13, '#' to 14 and
         // '*' to 15. Lowercase and other characters leave their byte unchanged.
         for (i = 0; i < szString.Length; i++) {
            switch (szString[i]) {
               case '0':
               case '1':
               case '2':
               case '3':
               case '4':
               case '5':
               case '6':
               case '7':
               case '8':
               case '9':
                  sByte[i] = Byte.Parse(szString[i].ToString());
                  break;
               case 'A':
                  sByte[i] = 10;
                  break;
               case 'B':
                  sByte[i] = 11;
                  break;
               case 'C':
                  sByte[i] = 12;
                  break;
               case 'D':
                  sByte[i] = 13;
                  break;
               case '#':
                  sByte[i] = 14;
                  break;
               case '*':
                  sByte[i] = 15;
                  break;
            }
         }
      }
   }
}
