using System.Collections.Generic;

namespace YjX67mq3cCbr4SC9UV
{
    /// <summary>
    /// The obfuscator's string table of the security controller: mPL1auOhl4(index) is the string its caller needs at that index
    /// (the licence file and its elements, the products' short names, formats and messages).
    /// </summary>
    internal static class Literals
    {
        private static readonly Dictionary<int, string> s_strings = new Dictionary<int, string>
        {
            // Licence file (ConfigPath), its root and row element, the settings section and its keys, the rows' columns
            { 912, "licence.xml" },
            { 3418, "licence.xml" },
            { 1264, "Settings" },
            { 1292, "Source" },
            { 1152, "Validity" },           // the validity key, and the checksum's suffix while the validity holds
            { 1536, "ValidFrom" },
            { 1546, "ValidTo" },
            { 1516, "limited" },            // decrypted validity value of a time-limited licence
            { 1170, "Product" },
            { 1196, "Code" },
            { 1224, "Checksum" },
            { 1592, "QNTY" },               // a code's characters 11 to 14 when characters 7 to 10 hold a quantity (hex)
            { 3458, "Expiration" },         // display-only expiration date element
            { 2028, "Telvirex.TWS.SecurityController.Licence" }, // passphrase of the encrypted settings
            // Decrypted serial sources
            { 1304, "firstBlood" },
            { 1328, "SecureLockamphithearter" },
            { 1352, "SecureLockAlone" },
            { 1380, "SecureLockDuo" },
            { 1400, "SerialCodeMulti" },
            { 1426, "MultiSerialCode" },
            { 1458, "SerialCodeLocal" },
            { 1484, "LocalSerialCode" },
            // Formats
            { 1126, "X2" },
            { 1164, "X8" },
            { 1252, "init" },               // any non-blank value: starts the search among the alternative fingerprints
            { 3484, "en" },
            { 3492, "fr-FR" },
            { 3622, "d" },
            { 3318, "LIC" },
            // Products (short names, "TWS_" and a code; characters 4 to 6 enter the checksum)
            { 1134, "TWS_SRV" },            // the server licence: its row holds the stored code and checksum
            { 1234, "TWS_STA" },
            { 1604, "TWS_KEY" },            // present (1) whenever a serial resolves
            { 1622, "TWS_PHP" },            // 1622, 1640, 1658, 1676: each licensed one brings 2 audio channels
            { 1640, "TWS_STE" },
            { 1658, "TWS_CAL" },
            { 1676, "TWS_MAL" },
            { 1694, "TWS_VIS" },            // brings 2 video channels
            { 746, "AudioVersion" },        // CTwsApplicationsGuids.AudioChannel
            { 772, "VideoVersion" },        // CTwsApplicationsGuids.VideoChannel
            { 1556, "TWS_P01" },            // 1574 gets 1556's quantity
            { 1574, "TWS_P02" },
            { 1902, "TWS_P03" },
            { 1920, "TWS_P04" },
            { 1938, "TWS_P05" },
            { 1956, "TWS_P06" },
            { 1974, "TWS_P07" },
            { 1992, "TWS_P08" },
            { 2010, "TWS_P09" },
            { 3192, "TWS_P10" },            // counted used once for the whole server
            { 3328, "TWS_P11" },
            { 3346, "TWS_P12" },
            { 3364, "TWS_P13" },
            { 3382, "TWS_P14" },
            { 3400, "TWS_P15" },
            { 4536, "TWS_EXP" },            // the status line of the licence's expiration date
            // Messages
            { 930, "Licence guard started, serial source {0}" },
            { 1026, "Licence guard reloaded, serial source {0}" },
            { 1712, "Licence protection {0}, failure {1}: the licences are reloaded" },
            { 1810, "Licence protection lost: the serial is withdrawn" },
            { 3210, ": used " },
            { 3230, ", available " },
            { 3260, ", ok " },
            { 3276, "More licences are used than available:" },
            { 4554, "The available licences could not be read" },
            { 3506, "Licence expired on {0}" },
            { 3628, "Licence expirée depuis le {0}" },
            { 3750, "Licence valid until {0}" },
            { 3870, "Licence valable jusqu'au {0}" },
            { 3992, "The licence's expiration date cannot be read" },
            { 4184, "La date d'expiration de la licence est illisible" },
            { 4366, "The licence has no expiration date" },
            { 4452, "La licence n'a pas de date d'expiration" },
        };

        internal static string mPL1auOhl4(int index)
        {
            return s_strings[index];
        }
    }
}
