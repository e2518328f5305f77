using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TWS_Constants;
// Remoting
using TWS_Logger;
using TWS_Interfaces;
using TWS_Database;
using TWS_Context;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Threading;

namespace TWS_SecurityController
{
    /// <summary>
    /// Gère les utilisateurs et les accès au système
    /// </summary>
    public class CSecurityController : MarshalByRefObject, ISecurityController
    {

        #region Attributs

        /// <summary>
        /// Le gestionnaire de licences utilisateurs
        /// </summary>
        private CUsersLicencesManager _UsersLicencesManager;

        #endregion

        #region Constructeur

        /// <summary>
        /// Constructeur
        /// </summary>
        public CSecurityController()
        {
            // Reccupère les objets utiles
            _UsersLicencesManager = CUsersLicencesManager.Instance;

            // Initialise le dongle
            try
            {
                // Locking on the type object stops instances built at the same time from running
                // this call in parallel. A failure is only logged, so the controller is still
                // constructed.
                lock (typeof(CSecurityController))
                {
                    // Recharge les licences de la clé USB
                    Licensing.LicenseGuard.ariteo2K5();
                }
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);
            }
        }

        #endregion

        #region Méthodes (ISecurityController)

        /// <summary>
        /// Indique si on peut ajouter les utilisateurs au groupe (si cela ne dépasse pas la limite)
        /// </summary>
        /// <param name="guidsUsers">Les guid des utilisateurs</param>
        /// <param name="guidGroup">Le guid du groupe</param>
        /// <returns>True si on peut ajouter les utilisateurs au groupe</returns>
        public bool CanAddUsersToGroup(string[] guidsUsers, string guidGroup)
        {
            // Indique si on peut ajouter les utilisateurs au groupe
            return _UsersLicencesManager.CanAddUsersToGroup(guidsUsers, guidGroup);
        }

        /// <summary>
        /// Indique si on peut ajouter les utilisateurs (ou des groupes) à une application
        /// </summary>
        /// <param name="guidsSomeones">Les guid des utilisateurs (ou des groupes)</param>
        /// <param name="guidApplication">Le guid de l'application</param>
        /// <returns>True si on peut ajouter les utilisateurs (ou des groupes) à l'application</returns>
        public bool CanAddSomeonesToApplication(string[] guidsSomeones, string guidApplication)
        {
            // Indique si on peut ajouter les utilisateurs (ou des groupes) à l'application
            return _UsersLicencesManager.CanAddSomeonesToApplication(guidsSomeones, guidApplication);
        }

        /// <summary>
        /// Retire les utilisateurs du groupe
        /// </summary>
        /// <param name="guidsUsers">Les guid des utilisateurs</param>
        /// <param name="guidGroup">Le guid du groupe</param>
        public void RemoveUsersFromGroup(string[] guidsUsers, string guidGroup)
        {
            // Retire des utilisateurs d'un groupe
            _UsersLicencesManager.RemoveUsersFromGroup(guidsUsers, guidGroup);
        }

        /// <summary>
        /// Retire des personnes (ou des groupes) d'une application
        /// </summary>
        /// <param name="guidsSomeones">Les guid des personnes (ou des groupes)</param>
        /// <param name="guidApplication">Le guid de l'application</param>
        public void RemoveSomeonesFromApplication(string[] guidsSomeones, string guidApplication)
        {
            // Retire des personnes d'un groupe
            _UsersLicencesManager.RemoveSomeonesFromApplication(guidsSomeones, guidApplication);
        }

        /// <summary>
        /// Efface des groupes
        /// </summary>
        /// <param name="guidsGroups">Les guids des groupes</param>
        public void DeleteGroups(string[] guidsGroups)
        {
            // Efface les groupes
            _UsersLicencesManager.DeleteGroups(guidsGroups);
        }

        /// <summary>
        /// Renvoi les applications non autorisées pour cet utilisateur en fonction des licences
        /// </summary>
        /// <param name="guidUser">Le guid de l'utilisateur</param>
        /// <param name="guidsApplications">Les guid des applications à tester</param>
        /// <returns>Les applications non autorisées</returns>
        public string[] DropUnauthorizedApplications(string guidUser, string[] guidsApplications)
        {
            return _UsersLicencesManager.DropUnauthorizedApplications(guidUser, guidsApplications);
        }

        /// <summary>
        /// Renvoi le nombre d'utilisateurs libres
        /// </summary>
        /// <returns></returns>
        public int GetFreeAudioChannelLicences()
        {
            // -10 cannot be a valid count, so callers must treat a negative value as failure.
            try
            {
                // Vérifie que l'on peut encore logguer un utilisateur
                return CChannelLicencesManager.GetAudioChannelFreeCount();
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // Erreur
                return -10;
            }
        }

        /// <summary>
        /// Renvoi le nombre d'utilisateurs libres
        /// </summary>
        /// <returns></returns>
        public int GetFreeVideoChannelLicences()
        {
            // Same -10 error value as the audio variant.
            try
            {
                // Vérifie que l'on peut encore logguer un utilisateur
                return CChannelLicencesManager.GetVideoChannelFreeCount();
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // Erreur
                return -10;
            }
        }

        /// <summary>
        /// Test le remoting
        /// </summary>
        /// <returns></returns>
        public int RemotingTest()
        {
            // Always 0; a successful call only shows that the remote object answers.
            return 0;
        }

        /// <summary>
        /// Renvoi l'identifiant de la clé USB
        /// </summary>
        /// <returns></returns>
        public string GetDongleIdent()
        {
            // Returns null on failure, while CSecurityManagerSvc.GetDongleIdent returns an empty
            // string.
            try
            {
                // Renvoi l'ident de la clé
                return Licensing.LicenseGuard.ResolveSerial();
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // On renvoi null
                return null;
            }
        }

        /// <summary>
        /// Renvoi la liste des licences
        /// </summary>
        /// <returns></returns>
        public CLicenceInfos[] GetLicencesStatus()
        {
            // Adds one extra entry after the per-application entries, carrying the expiry message.
            // Any failure, including a null list from CLicencesManager or an unreadable file,
            // returns null rather than a partial list.
            try
            {
                // Renvoi les status des licences
                CLicenceInfos[] controllerLicenceInfos = CLicencesManager.Instance.GetLicencesStatus();
                string configPath = TWS_Context.CContext.ConfigPath;
                char trailingChar = Path.DirectorySeparatorChar;
                using (XmlTextReader r = new XmlTextReader(configPath + trailingChar + YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3418)))
                {
                    // With no resolver, external DTDs and entities referenced by the file are not
                    // fetched.
                    r.XmlResolver = null;

                    // search the "<Expiration" element in the xml
                    bool found = r.ReadToFollowing(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3458));

                    // make a valid list for add elements
                    List<CLicenceInfos> liste = new List<CLicenceInfos>(controllerLicenceInfos);

                    // empty string
                    string short_string = string.Empty;

                    // need to know if we have to use English
                    bool uSEnglish = (CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLower() == YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3484));

                    // This sets the culture of the current thread, so it stays in effect for later
                    // work on the same thread after this call returns.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.InstalledUICulture;

                    // There are four outcomes: date expired, date still valid, element present but
                    // not a date, or element absent. Each has an English and a non-English
                    // message.
                    if (found)
                    {
                        // parse a DateTime with a fixed culture
                        DateTime dt;
                        // Parsing uses a fixed culture so the date format read from the file does
                        // not depend on the machine settings.
                        if (DateTime.TryParse(r.ReadElementContentAsString(), CultureInfo.CreateSpecificCulture(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3492)), DateTimeStyles.None, out dt))
                        {
                            // Time expired ?
                            if (dt < DateTime.Now)
                            {
                                // Reached only when the date is strictly earlier than the local
                                // current time; a date equal to now counts as still valid.
                                if (uSEnglish)
                                {
                                    // Both languages format the date with the same format literal,
                                    // so it looks the same in either message.
                                    short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3506), dt.ToString(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3622)));
                                }
                                else
                                {
                                    short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3628), dt.ToString(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3622)));
                                }
                            }
                            else // we are in the limit date
                                if (uSEnglish)
                            {
                                short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3750), dt.ToString(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3622)));
                            }
                            else
                            {
                                short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3870), dt.ToString(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3622)));
                            }
                        }
                        else
                        {
                            // The element exists but its content is not a date under the fixed
                            // culture.
                            if (uSEnglish)
                            {
                                short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3992));
                            }
                            else
                            {
                                short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(4184));
                            }
                        }
                    }
                    else
                    {
                        // No such element anywhere in the file.
                        if (uSEnglish)
                        {
                            short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(4366));
                        }
                        else
                        {
                            short_string = string.Format(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(4452));
                        }
                    }
                    // The count fields are left at their defaults. Clients can tell this entry
                    // apart by its Application literal.
                    CLicenceInfos temp = new CLicenceInfos
                    {
                        Application = YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(4536),
                        ApplicationName = short_string,
                    };

                    // add the info item
                    liste.Add(temp);
                    controllerLicenceInfos = liste.ToArray();
                }

                return controllerLicenceInfos;
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // Arrête là
                return null;
            }
        }

        /// <summary>
        /// Sauvegarde le contenu de licence.xml
        /// </summary>
        /// <param name="content">Le contenus du fichier</param>
        /// <returns>Si ok</returns>
        public int SaveLicenceFile(string content)
        {
            // CreateText replaces any existing file. The writer is closed before
            // Licensing.LicenseGuard.ariteo2K5 runs, so the new content is flushed first.
            try
            {
                // Ouverture du fichier de licence
                string configPath = TWS_Context.CContext.ConfigPath;
                char trailingChar = Path.DirectorySeparatorChar; 
                StreamWriter sw = File.CreateText(configPath + trailingChar + YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3418));

                // Effacement du fichier
                sw.Write(content);
                // Fermeture du fichier
                sw.Close();
                // Recharge les licences
                Licensing.LicenseGuard.ariteo2K5();

                return 0;
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);
                // Fails with -10, while the CSecurityManagerSvc version returns -1.
                return -10;
            }
        }


        /// <summary>
        /// Efface les utilisateurs expirés et le dernier s'il n'y a plus de licences
        /// </summary>
        public void CleanLicences()
        {
            try
            {
                
                // Clean runs on the thread pool and this method returns at once. Exceptions thrown
                // by Clean stay in the task and never reach this catch.
                Task ret = new Task(() =>
                {
                    _UsersLicencesManager.Clean();
                });

                ret.Start();
                // Efface les utilisateurs expirés

            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);
            }
        }

        #endregion
    }
}
