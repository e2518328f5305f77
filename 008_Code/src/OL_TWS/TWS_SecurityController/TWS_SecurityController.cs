/*
 * Reads licence settings from an XML configuration file, decrypts them with Triple DES, and checks
 * each stored licence code against a machine serial by comparing MD5 hex digests, giving a count
 * per channel. Start resets the shared static collections, builds the file path and calls Load.
 * Load reads the serial source and the validity window, caches the stored code and checksum,
 * resolves the serial, builds the channel results and starts a background monitor. Every 60
 * seconds the monitor derives the protection type from the serial source and, when there is none,
 * calls Reload. All state is static and shared between the caller and the monitor thread, and only
 * ResolveSerial takes SyncRoot.
 */
using Telvirex.TWS.Common;
using Prironor.Configuration;
using System;
using System.Collections;
using System.Data;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TWS_Context;
using TWS_Interfaces;
using TWS_Logger;
using TWS_SecurityController;
using System.Diagnostics;
using TWS_Dongle;
using YjX67mq3cCbr4SC9UV;

namespace Licensing
{
    internal static partial class LicenseGuard
    {
        /// <summary>
        /// Of these values, ReadLicenseState only ever returns Default or Valid. Valid changes the
        /// text that VerifyLicenseHash hashes.
        /// </summary>
        public enum ValidityState { Default, Valid, Unlimited, ALL, SecureLock, SecureLock2 };
        /// <summary>
        /// Set by ReadSerialSource from a decrypted configuration value, with firstBlood as the
        /// fallback. It chooses how ResolveSerial obtains the serial and what
        /// GetDongleStateFromSource reports.
        /// </summary>
        public enum SerialSource { SecureLockamphithearter, firstBlood, SecureLockAlone, SecureLockDuo, SerialCodeMulti, SerialCodeLocal };

        //Constantes
        public static readonly object SyncRoot = new object(); // Pour le Lock
        /// <summary>
        /// Fixed labels, many of which match the channel labels that BuildCheckResults creates or
        /// tests.
        /// </summary>
        public static readonly string[] KnownKeys = { Literals.mPL1auOhl4(1902), Literals.mPL1auOhl4(1234), Literals.mPL1auOhl4(746), Literals.mPL1auOhl4(1604), Literals.mPL1auOhl4(1622), Literals.mPL1auOhl4(1920), 
            Literals.mPL1auOhl4(1938), Literals.mPL1auOhl4(1658), Literals.mPL1auOhl4(1956), Literals.mPL1auOhl4(1676), Literals.mPL1auOhl4(1974), Literals.mPL1auOhl4(1640), Literals.mPL1auOhl4(1134), 
            Literals.mPL1auOhl4(1556), Literals.mPL1auOhl4(1574), Literals.mPL1auOhl4(1992), Literals.mPL1auOhl4(2010), Literals.mPL1auOhl4(1694) };
        /// <summary>
        /// Hashed with MD5 to give the 16-byte Triple DES key used by EncryptText and DecryptText.
        /// Changing it makes every stored encrypted setting unreadable.
        /// </summary>
        private static readonly string cipherKey = Literals.mPL1auOhl4(2028);//key

        //Variables internes
        private static ValidityState validityState;
        /// <summary>
        /// Tick values decrypted from the configuration. They are written only when the licence
        /// flag matches, so they keep their previous values otherwise.
        /// </summary>
        private static DateTime validFrom;
        private static DateTime validTo;
        /// <summary>
        /// Stays null until Load, or a Reload that finds it null, creates it. Every reader below
        /// dereferences it.
        /// </summary>
        private static CXmlConfigBase config = null;
        private static SerialSource serialSource;
        private static CDongle.DgType dongleType = CDongle.DgType.DgTypeNoDongle;
        /// <summary>
        /// Chooses which fingerprint FindFingerprintSerial tries first. It flips when the other
        /// kind matches and resets to true when nothing matches.
        /// </summary>
        private static bool useSystematicPrint = true;
        private static bool pendingCheck = false;
        private static string configFilePath = String.Empty;//path of the config file
        private static int currentIndex;
        public static ArrayList sessionList = null;
        /// <summary>
        /// The serial that every licence code is verified against. ResolveSerial's helpers and
        /// VerifyDongleSerial write it, and the monitor clears it after repeated misses.
        /// </summary>
        private static string serialNumber;
        /// <summary>
        /// Both come from the last matching row in LoadLicenseRecords. The checksum is upper-cased
        /// so it compares with other stored checksums in one case.
        /// </summary>
        private static string storedCode;
        private static string storedChecksum;
        /// <summary>
        /// Maps a channel label to its ChannelState. BuildCheckResults clears and refills it on
        /// each call.
        /// </summary>
        private static Hashtable channels = null;
        /// <summary>
        /// Holds the codes already counted in the current build, so a code repeated in several rows
        /// adds its amount only once.
        /// </summary>
        private static Hashtable seenCodes = null;
        private static Thread monitorThread = null;


        /// <summary>
        /// Must run before any other member that touches channels, seenCodes or config, because
        /// they stay null until here.
        /// </summary>
        public static void Start()
        {
            sessionList = new ArrayList();
            channels = new Hashtable();
            seenCodes = new Hashtable();
            currentIndex = -1;
            dongleType = CDongle.DgType.DgTypeNoDongle;
            // Joins the configuration directory and a fixed file name with the platform separator.
            configFilePath = CContext.ConfigPath + System.IO.Path.DirectorySeparatorChar + Literals.mPL1auOhl4(912);

            Load();
        }

        /// <summary>
        /// The order matters. serialSource must be known before ResolveSerial. validityState must
        /// be set before any hashing, because Valid alters the hashed text. LoadLicenseRecords must
        /// run first so the SecureLockDuo source can read storedChecksum.
        /// </summary>
        private static void Load()
        {
            config = new CXmlConfigBase(configFilePath);
            serialSource = ReadSerialSource();

            validityState = ReadLicenseState();
            CLogger.Info(Literals.mPL1auOhl4(930), serialSource);

            LoadLicenseRecords();
            serialNumber = ResolveSerial();

            BuildCheckResults();
            // Marked as background so the monitor never keeps the process alive on its own.
            monitorThread = new Thread(new ThreadStart(MonitorDongle));
            monitorThread.IsBackground = true;
            monitorThread.Start();
        }

        /// <summary>
        /// Repeats Load's reads without starting another thread, and reuses the existing config
        /// object when there is one.
        /// </summary>
        private static void Reload()
        {
            if (config == null)
            {
                config = new CXmlConfigBase(configFilePath);
            }

            serialSource = ReadSerialSource();

            validityState = ReadLicenseState();
            CLogger.Info(Literals.mPL1auOhl4(1026), serialSource);

            LoadLicenseRecords();

            string serial = ResolveSerial();
            // Only the empty string keeps the previous serial and results. A null from
            // ResolveSerial passes this test, is stored, and results are rebuilt with it.
            if (serial != String.Empty)
            {
                serialNumber = serial;
                BuildCheckResults();
            }
        }

        // convert from byte array to hex string
        public static string ToHexString(byte[] thisArray)
        {
            // Returns an empty string for a null array. Otherwise each byte is formatted with the
            // same format string as ToHex and concatenated.
            string str = "";
            if (thisArray == null)
                return String.Empty;
            for (int i = 0; i < thisArray.Length; i++)
            {
                str = str + thisArray[i].ToString(Literals.mPL1auOhl4(1126));
            }
            return str;
        }

        /// <summary>
        /// Builds the digest text that VerifyLicenseHash compares with stored checksums. The width
        /// and case of each byte's text must match how those checksums were written.
        /// </summary>
        private static string ToHex(ref byte[] thisArray)
        {
            StringBuilder str = new StringBuilder(thisArray.Length);

            for (int i = 0; i < thisArray.Length; i++)
            {
                str.Append(thisArray[i].ToString(Literals.mPL1auOhl4(1126)));
            }
            return str.ToString();
        }

        //Check un code
        public static bool VerifyLicenseHash(string Ct, string Ck, string Hash, string Ck3)
        {
            try
            {
                if (String.IsNullOrEmpty(Ck3)) return false; // an empty serial never verifies a code
                // For SecureLockDuo, a code of this one type is accepted without hashing.
                // VerifyDongleSerial relies on this, since it passes exactly this type.
                if (serialSource == SerialSource.SecureLockDuo && Ct == Literals.mPL1auOhl4(1134))
                {
                    return true;
                }

                // Keeps characters 4 to 6 of the type. For a type "ABCDEFGH" this gives "EFG". A
                // type shorter than 7 characters, or a null type, throws and ends in the catch,
                // which returns false.
                Ct = Ct.Substring(4, 3);
                // The hashed text is code, then serial, then the three type characters, in that
                // order.
                Ck = Ck + Ck3;
                Ck = Ck + Ct;
                if (validityState == ValidityState.Valid)
                {
                    // Inside a valid date window a fixed suffix is appended, so the same code
                    // yields a different digest.
                    Ck = Ck + Literals.mPL1auOhl4(1152);
                }
                Byte[] tempKck;
                ASCIIEncoding encoding = new ASCIIEncoding();
                // Characters outside ASCII become '?' here, so two serials that differ only in
                // such characters hash alike.
                tempKck = encoding.GetBytes(Ck);

                MD5CryptoServiceProvider algo = new MD5CryptoServiceProvider();
                Byte[] chiffrementByte = algo.ComputeHash(tempKck);

                string chiffrement = ToHex(ref chiffrementByte);

                // An ordinal, case-sensitive string comparison. Callers upper-case the checksums
                // they read from the file.
                if (Hash == chiffrement)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        //Renvoie le type de protection du logiciel
        public static CDongle.DgType GetDongleStateFromSource()
        {
            // Depends only on the configured source, not on any hardware. Four sources give the
            // software-code type, while SecureLockamphithearter and firstBlood give no dongle.
            switch (serialSource)
            {
                case SerialSource.SecureLockAlone:
                    return (CDongle.DgType.DgTypeSWCode);
                case SerialSource.SecureLockDuo:
                    return (CDongle.DgType.DgTypeSWCode);
                case SerialSource.SerialCodeLocal:
                    return (CDongle.DgType.DgTypeSWCode);
                case SerialSource.SerialCodeMulti:
                    return (CDongle.DgType.DgTypeSWCode);
            }
            return (CDongle.DgType.DgTypeNoDongle);
        }

        /// <summary>
        /// Lire le numéro de série (Matrix).
        /// </summary>
        /// <returns></returns>
        public static CDongle.DgType ReadDongleState()
        {
            // Initialises the dongle API, counts dongles, reads a serial using the fixed
            // challenge, then releases the API. A negative result counts as no serial.
            string retString = string.Empty;

            int challengeValue = 0x380A;
            MXAPI.Matrix.Init_MatrixAPI();
            short nr = MXAPI.Matrix.Dongle_Count(85);
            int sn1 = MXAPI.Matrix.Dongle_ReadSerNr(challengeValue, nr, 85);

            if (sn1 < 0)
            {
                retString = string.Empty;
            }
            else
            {
                retString = sn1.ToString(Literals.mPL1auOhl4(1164));
            }
            MXAPI.Matrix.Release_MatrixAPI();

            // Reports the software-code type only when the serial read from the dongle equals the
            // cached serialNumber.
            if (retString == serialNumber)
            {
                return (CDongle.DgType.DgTypeSWCode);
            }
            else
            {
                return (CDongle.DgType.DgTypeNoDongle);
            }
        }


        ///Renvoie le numéro de série fonction de serialSource
        public static string ResolveSerial()
        {
            // SecureLockAlone uses the machine's system serial, SecureLockDuo uses the stored
            // checksum, and both code sources search fingerprints.
            lock (SyncRoot)
            {
                switch (serialSource)
                {
                    case SerialSource.SecureLockAlone:
                        return GetSystemSerial();
                    case SerialSource.SecureLockDuo:
                        return UseStoredSerial();
                    case SerialSource.SerialCodeLocal:
                    case SerialSource.SerialCodeMulti:
                        return FindFingerprintSerial();
                    default:
                        break;

                }
            }
            // Reached for firstBlood and SecureLockamphithearter, which have no serial.
            return null;
        }

        public static string UseStoredSerial()
        {
            // The stored checksum serves as the serial. It is null if LoadLicenseRecords never
            // found a matching row.
            serialNumber = storedChecksum;
            return serialNumber;
        }

        /// <summary>
        /// Reads the dongle serial in the same way as ReadDongleState, then keeps that serial
        /// whether or not the stored code verifies against it.
        /// </summary>
        public static string VerifyDongleSerial()
        {
            string retString = string.Empty;

            int challengeValue = 0x380A;
            MXAPI.Matrix.Init_MatrixAPI();
            short nr = MXAPI.Matrix.Dongle_Count(85);
            int sn1 = MXAPI.Matrix.Dongle_ReadSerNr(challengeValue, nr, 85);
            if (sn1 < 0)
            {
                retString = string.Empty;
            }
            else
            {
                retString = sn1.ToString(Literals.mPL1auOhl4(1164));
            }
            MXAPI.Matrix.Release_MatrixAPI();

            // Only a match also switches dongleType to the software-code type. Under SecureLockDuo
            // this call returns true at once because of the type check in VerifyLicenseHash.
            if (VerifyLicenseHash(Literals.mPL1auOhl4(1134), storedCode, storedChecksum, retString))
            {
                serialNumber = retString;
                dongleType = CDongle.DgType.DgTypeSWCode;
            }
            else
            {
                serialNumber = retString;
            }

            return serialNumber;
        }

        /// <summary>
        /// Récupère le numero de serie de la protection WPA (masterlock).
        /// </summary>
        /// <returns></returns>
        public static string GetSystemSerial()
        {
            // Returns CWMIInfo.GetSerialInfo unchanged, with no verification against stored codes.
            return CWMIInfo.GetSerialInfo();
        }

        public static string FindFingerprintSerial()
        {
            int i;
            string fpr, tfpr = "";
            string foundPrint = "";

            // Computes the fingerprint of the kind currently preferred. The flag picks the
            // systematic or the alternative calculation.
            fpr = CFingerPrint.Value(useSystematicPrint);  //false = recalcule de l'empreinte au besoin
            if (useSystematicPrint)
            {
                // tfpr keeps a systematic fingerprint for the fallback below, whichever kind ends
                // up computing it.
                tfpr = fpr; //tfpr est l'empreinte calculée systématiquement
            }
            // tfpr -> correspond à l'empreinte binaire (empreinte dite systématique) calculée systematiquement
            // foundPrint correspond à l'empreinte binaire (empeinte dite système ou empreint dite alternative) à positionner finalement dans serialNumber

            DataRow[] rows;
            // Reads the same licence rows that LoadLicenseRecords and BuildCheckResults read.
            rows = config.XMLReadRows(Literals.mPL1auOhl4(912), Literals.mPL1auOhl4(912));

            if (rows != null)
            {
                for (i = 0; i < rows.Length; i++)
                {
                    string Ut = rows[i][Literals.mPL1auOhl4(1170)].ToString();
                    string code = rows[i][Literals.mPL1auOhl4(1196)].ToString();
                    string checksum = (rows[i][Literals.mPL1auOhl4(1224)].ToString()).ToUpper();
                    // Only the first row of one of these two types is examined. The break at the
                    // end of this branch leaves the loop whatever the outcome.
                    if (Ut == Literals.mPL1auOhl4(1134) || Ut == Literals.mPL1auOhl4(1234))
                    {
                        if (VerifyLicenseHash(Ut, code, checksum, fpr))
                        {
                            foundPrint = fpr;
                        }
                        else
                        {
                            // When the preferred print fails, the other kind is tried.
                            fpr = CFingerPrint.Value(!useSystematicPrint); //sinon on essaye l'autre empreinte
                            if (!useSystematicPrint)
                            {
                                tfpr = fpr;
                            }

                            if (VerifyLicenseHash(Ut, code, checksum, fpr))
                            {
                                foundPrint = fpr;
                                // Flips the preference so the next call tries the kind that
                                // matched first.
                                useSystematicPrint = !useSystematicPrint;
                                break;
                            }
                            else
                            {
                                // Walks every candidate until the provider returns blank. k = 0,
                                // 1, 2, 3 gives index 0, 0, 1, 1 with the flag true, false, true,
                                // false, so each index is tried in both variants. The first
                                // literal only needs to be non-blank to enter the loop.
                                decimal k = 0;
                                fpr = Literals.mPL1auOhl4(1252);
                                while (!String.IsNullOrWhiteSpace(fpr))
                                {
                                    int _i = Convert.ToInt32(System.Math.Floor(k / 2));
                                    fpr = CFingerPrint.GetAllValues(_i, _i == k / 2);
                                    if (!String.IsNullOrWhiteSpace(fpr) && VerifyLicenseHash(Ut, code, checksum, fpr))
                                    {
                                        foundPrint = fpr;
                                        // Remembers which variant matched, true for even k, so the
                                        // next call starts with it.
                                        useSystematicPrint = (_i == k / 2);
                                        break;
                                    }
                                    k++;
                                }
                            }
                        }
                        break;
                    }
                }
            }

            // When no print verifies, the preference is reset and a systematic print is returned
            // anyway, either the cached one or a fresh one.
            if (String.IsNullOrWhiteSpace(foundPrint))
            {
                useSystematicPrint = true;

                if (!String.IsNullOrWhiteSpace(tfpr))
                {
                    foundPrint = tfpr;
                }
                else
                {
                    foundPrint = CFingerPrint.Value(true);
                }
            }

            // Passes the chosen print to CFingerPrint.LogDongleChanges, only when it is non-empty.
            if (!String.IsNullOrEmpty(foundPrint))
                CFingerPrint.LogDongleChanges(foundPrint);

            return foundPrint;
        }

        //Chriffemment 3DES
        public static string EncryptText(string Texte)
        {
            // The 16-byte MD5 digest of cipherKey is the Triple DES key. ECB mode uses the
            // provider's default padding, and the result is Base64 text. A null Texte throws in
            // GetBytes.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            Byte[] key = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(cipherKey));
            TripleDESCryptoServiceProvider myTDsp = new TripleDESCryptoServiceProvider();
            myTDsp.Key = key;
            myTDsp.Mode = CipherMode.ECB;
            Byte[] MsgByte = System.Text.Encoding.ASCII.GetBytes(Texte);
            return Convert.ToBase64String(
            myTDsp.CreateEncryptor().TransformFinalBlock(MsgByte, 0,
            MsgByte.Length));
        }

        //Déchriffrement 3DES
        public static string DecryptText(string pCryptedString)
        {
            // Null and empty inputs return at once, before Base64 decoding. Text that is not valid
            // Base64, or that has bad padding, throws to the caller.
            if (pCryptedString == null) return null;
            if (pCryptedString == "") return "";

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            Byte[] key = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(cipherKey));
            TripleDESCryptoServiceProvider myTDsp =
            new TripleDESCryptoServiceProvider();
            myTDsp.Key = key;
            myTDsp.Mode = CipherMode.ECB;
            Byte[] Msg = Convert.FromBase64String(pCryptedString);
            string DMsg = System.Text.Encoding.ASCII.GetString(
            myTDsp.CreateDecryptor().TransformFinalBlock(Msg, 0, Msg.Length));
            myTDsp = null;
            return DMsg;
        }

        public static SerialSource ReadSerialSource()
        {
            // Reads a setting from the licence section, with null as the default, so a missing
            // entry selects firstBlood.
            string encrypted = config.XMLReadString(Literals.mPL1auOhl4(912), Literals.mPL1auOhl4(1264), Literals.mPL1auOhl4(1292), null);
            if (encrypted == null) return SerialSource.firstBlood;

            // An exception from decryption is not caught here, so it reaches Load or Reload. The
            // monitor catches it around Reload.
            string s = DecryptText(encrypted);
            if (s == Literals.mPL1auOhl4(1304))
                return SerialSource.firstBlood;
            if (s == Literals.mPL1auOhl4(1328))
                return SerialSource.SecureLockamphithearter;
            if (s == Literals.mPL1auOhl4(1352))
                return SerialSource.SecureLockAlone;
            if (s == Literals.mPL1auOhl4(1380))
                return SerialSource.SecureLockDuo;
            // Two distinct decrypted values select each code source.
            if (s == Literals.mPL1auOhl4(1400) || s == Literals.mPL1auOhl4(1426))
                return SerialSource.SerialCodeMulti;
            if (s == Literals.mPL1auOhl4(1458) || s == Literals.mPL1auOhl4(1484))
                return SerialSource.SerialCodeLocal;
            // Any other decrypted value falls back to firstBlood.
            return SerialSource.firstBlood;
        }

        public static ValidityState ReadLicenseState()
        {
            try
            {
                string encrypted = config.XMLReadString(Literals.mPL1auOhl4(912), Literals.mPL1auOhl4(1264), Literals.mPL1auOhl4(1152), null);
                if (encrypted == null) return ValidityState.Default;

                // The decrypted flag is lower-cased before the comparison.
                if (DecryptText(encrypted).ToLower() == Literals.mPL1auOhl4(1516))
                {
                    string tempcDate = config.XMLReadString(Literals.mPL1auOhl4(912), Literals.mPL1auOhl4(1264), Literals.mPL1auOhl4(1536), null);
                    // Both dates are stored as encrypted tick counts, so the decrypted text must
                    // parse as a 64-bit integer.
                    validFrom = new DateTime(Convert.ToInt64(DecryptText(tempcDate)));
                    string cDate = config.XMLReadString(Literals.mPL1auOhl4(912), Literals.mPL1auOhl4(1264), Literals.mPL1auOhl4(1546), null);
                    validTo = new DateTime(Convert.ToInt64(DecryptText(cDate)));

                    // The window includes both ends and is checked against local time.
                    if (DateTime.Now >= validFrom && DateTime.Now <= validTo)
                        return ValidityState.Valid;
                }
            }
            catch (Exception)
            {
            }
            // Reached when the entry is missing, the date is outside the window, or decryption or
            // parsing fails.
            return ValidityState.Default;
        }

        public static void LoadLicenseRecords()
        {
            int i;
            DataRow[] rows;
            // Neither stored field is reset first, so with no matching row the previous values
            // remain.
            rows = config.XMLReadRows(Literals.mPL1auOhl4(912), Literals.mPL1auOhl4(912));

            if (rows != null)
            {
                for (i = 0; i < rows.Length; i++)
                {
                    // When several rows match, the last one wins.
                    if (rows[i][Literals.mPL1auOhl4(1170)].ToString() == Literals.mPL1auOhl4(1134))
                    {
                        storedCode = rows[i][Literals.mPL1auOhl4(1196)].ToString();
                        storedChecksum = (rows[i][Literals.mPL1auOhl4(1224)].ToString()).ToUpper();
                    }
                }
            }
        }

        public static StateModels.ChannelState[] BuildCheckResults()
        {
            // Refreshes the validity state first, because it changes the digests that the codes
            // are checked against.
            validityState = ReadLicenseState();

            DataRow[] rows;
            rows = config.XMLReadRows(Literals.mPL1auOhl4(912), Literals.mPL1auOhl4(912));
            channels.Clear();
            seenCodes.Clear();

            if (rows != null)
            {
                for (int i = 0; i < rows.Length; i++)
                {
                    string Ut = rows[i][Literals.mPL1auOhl4(1170)].ToString();
                    string code = rows[i][Literals.mPL1auOhl4(1196)].ToString();
                    string checksum = (rows[i][Literals.mPL1auOhl4(1224)].ToString()).ToUpper();

                    // An empty serial makes VerifyLicenseHash return false, so no rows count then,
                    // except the SecureLockDuo short-circuit.
                    if (VerifyLicenseHash(Ut, code, checksum, serialNumber) && !seenCodes.Contains(code))
                    {
                        seenCodes.Add(code, null);

                        if (!channels.Contains(Ut))
                        {
                            channels.Add(Ut, new StateModels.ChannelState());
                            // Creating this channel also adds a companion channel, whose amount is
                            // copied from it at the end.
                            if (Ut == Literals.mPL1auOhl4(1556))
                            {
                                StateModels.ChannelState extraState = new StateModels.ChannelState();
                                extraState.Label = Literals.mPL1auOhl4(1574);
                                channels.Add(Literals.mPL1auOhl4(1574), extraState);
                            }
                        }

                        StateModels.ChannelState state = (StateModels.ChannelState)channels[Ut];
                        state.Label = Ut;

                        // A code whose characters 11 to 14 match this literal adds characters 7 to
                        // 10, read as hex. For example "000A" adds 10. A verified code shorter
                        // than 15 characters, or with non-hex digits there, throws out of this
                        // method.
                        if ((code.Substring(11, 4) == Literals.mPL1auOhl4(1592)))
                        {
                            state.Amount += Int32.Parse(code.Substring(7, 4), System.Globalization.NumberStyles.HexNumber);
                        }
                    }
                }
            }

            // When a serial exists but no code produced this channel, it is added with an amount
            // of 1.
            if (!channels.Contains(Literals.mPL1auOhl4(1604)) && !String.IsNullOrEmpty(serialNumber))
            {
                channels.Add(Literals.mPL1auOhl4(1604), new StateModels.ChannelState());
                StateModels.ChannelState state = (StateModels.ChannelState)channels[Literals.mPL1auOhl4(1604)];
                state.Label = Literals.mPL1auOhl4(1604);
                state.Amount = 1;
            }

            // Adds 2 for each of four channels with a positive amount, so at most 8, to the 746
            // channel. That channel is first created at 0 if no code produced it. Two such
            // channels give +4.
            int firstBonus = 0;

            if (!channels.Contains(Literals.mPL1auOhl4(746)))
            {
                channels.Add(Literals.mPL1auOhl4(746), new StateModels.ChannelState());
                StateModels.ChannelState state = (StateModels.ChannelState)channels[Literals.mPL1auOhl4(746)];
                state.Label = Literals.mPL1auOhl4(746);
                state.Amount = 0;
            }

            foreach (StateModels.ChannelState items in channels.Values)
            {
                if (((items.Label == Literals.mPL1auOhl4(1622) && items.Amount > 0) ||
                        (items.Label == Literals.mPL1auOhl4(1640) && items.Amount > 0) ||
                        (items.Label == Literals.mPL1auOhl4(1658) && items.Amount > 0) ||
                        (items.Label == Literals.mPL1auOhl4(1676) && items.Amount > 0)))
                {
                    firstBonus += 2;
                }
            }

            ((StateModels.ChannelState)channels[Literals.mPL1auOhl4(746)]).Amount += firstBonus;
            // Works the same way with a single source channel, so it adds either 0 or 2.
            int secondBonus = 0;
            if (!channels.Contains(Literals.mPL1auOhl4(772)))
            {
                channels.Add(Literals.mPL1auOhl4(772), new StateModels.ChannelState());
                StateModels.ChannelState state = (StateModels.ChannelState)channels[Literals.mPL1auOhl4(772)];
                state.Label = Literals.mPL1auOhl4(772);
                state.Amount = 0;
            }

            foreach (StateModels.ChannelState items in channels.Values)
            {
                if (((items.Label == Literals.mPL1auOhl4(1694) && items.Amount > 0)))
                {
                    secondBonus += 2;
                }
            }
            ((StateModels.ChannelState)channels[Literals.mPL1auOhl4(772)]).Amount += secondBonus;

            // Results follow the Hashtable's enumeration order, not insertion order.
            int idx = 0;
            StateModels.ChannelState[] result = new StateModels.ChannelState[channels.Count];

            foreach (StateModels.ChannelState items in channels.Values)
            {
                result[idx++] = items;
                if (items.Label == Literals.mPL1auOhl4(1574))
                {
                    // The array holds the same object references as the table, so the copied
                    // amount appears in the result wherever this entry sits.
                    StateModels.ChannelState target = (StateModels.ChannelState)channels[Literals.mPL1auOhl4(1574)];
                    StateModels.ChannelState source = (StateModels.ChannelState)channels[Literals.mPL1auOhl4(1556)];
                    if (source != null)
                    {
                        target.Label = Literals.mPL1auOhl4(1574);
                        target.Amount = source.Amount;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs on the background thread started by Load. A running background thread reports its
        /// state as Background, which keeps the loop going.
        /// </summary>
        public static void MonitorDongle()
        {
            uint failureCount = 0;
            while (monitorThread.ThreadState == System.Threading.ThreadState.Running ||
                    monitorThread.ThreadState == System.Threading.ThreadState.Background)
            {
                // This depends only on serialSource, so the two sources without a serial call
                // Reload on every pass.
                dongleType = GetDongleStateFromSource();
                if (dongleType == CDongle.DgType.DgTypeSWCode)
                {
                    failureCount = 0;
                }
                else if (dongleType == CDongle.DgType.DgTypeNoDongle)
                {
                    CLogger.Info(Literals.mPL1auOhl4(1712), dongleType, failureCount);
                    // Reload does not set dongleType, so the check below passes unless another
                    // thread changed the type meanwhile.
                    try { Reload(); } catch (Exception ex) { CLogger.Error(ex); } // an unreadable licence file must not end the monitor
                    if (dongleType != CDongle.DgType.DgTypeSWCode)
                    {
                        // The serial is cleared from the fourth consecutive miss onward, when the
                        // count has reached 3. The next Reload that resolves a non-empty serial
                        // replaces it.
                        if (failureCount >= 3)
                        {
                            CLogger.Info(Literals.mPL1auOhl4(1810), System.Diagnostics.EventLogEntryType.Error);
                            serialNumber = String.Empty;
                        }
                        failureCount++;
                    }
                }
                // Waits 60 seconds between passes, so the fourth miss comes about three minutes
                // after the first.
                System.Threading.Thread.Sleep(60000);
            }
        }
    }
}
