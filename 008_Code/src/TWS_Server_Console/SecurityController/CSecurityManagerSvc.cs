using System;
using System.Collections.Generic;
using System.Linq;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;
using TWS_Context;
using System.Management;
using System.IO;
using TWS_Dongle;
using System.Threading;

namespace TWS_SecurityController
{
    /// <summary>
    /// Service autonomous dont on peut pas désactiver l'activité
    /// </summary>
    public class CSecurityManagerSvc : MarshalByRefObject
    {
        #region Attributs

        /// <summary>
        /// Le gestionnaire de licences utilisateurs
        /// </summary>
        private CUsersLicencesManager _UsersLicencesManager;

        /// <summary>
        /// Le gestionnaire de licences logicielles
        /// </summary>
        private CLicencesManager _LicencesManager;

        /// <summary>
        /// Indique si la boucle est active
        /// </summary>
        private bool _Cycle = false;

        #endregion

        #region Constructeur

        /// <summary>
        /// Constructeur
        /// </summary>
        public CSecurityManagerSvc()
        {
            // Reccupère les objets utiles
            _UsersLicencesManager = CUsersLicencesManager.Instance;
            // Both managers are shared singletons. Every instance, including the short-lived ones
            // created inside CLicencesManager, sees the same application list.
            _LicencesManager = CLicencesManager.Instance;
        }

        #endregion

        #region Méthodes publiques

        /// <summary>
        /// Lance le service
        /// </summary>
        public void Start()
        {
            // Blocks the calling thread until Stop clears _Cycle. The flag is only checked after
            // each sleep, so stopping can take up to a minute.
            try
            {
                // On fait tourner le cycle
                _Cycle = true;

                // Initialise le dongle
                try { Licensing.LicenseGuard.ariteo2K5(); } catch (Exception ex) { CLogger.Error(ex); } // an unreadable licence file gives no licence

                while (_Cycle)
                {
                    // nettoyage des licences
                    if (_LicencesManager.Clean() == -11)
                    {
                        // Only the over-use result (-11) raises the Logon update. Success and
                        // errors do not, and the signal repeats every cycle while over-use lasts.
                        CContext.Controllers.Update.SignalUpdate(EUpdateWhat.Logon);
                    }
                    Thread.Sleep(60000); // attend  1 min avant de relancer le nettoyage
                }


            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // On arrête le cycle
                _Cycle = false;
            }
        }

        /// <summary>
        /// Stope le service
        /// </summary>
        public void Stop()
        {
            // On casse la boucle infinie
            _Cycle = false;
        }

        #endregion

        #region Méthodes publiques

        /// <summary>
        /// Test le remoting
        /// </summary>
        /// <returns></returns>
        public int RemotingTest()
        {
            return 0;
        }

        /// <summary>
        /// Renvoi a chaque application le nombre de licences disponibles
        /// </summary>
        /// <returns></returns>
        public int[] GetAvailableLicences()
        {
            // The array has exactly one slot per licensed application, in list order, so it lines
            // up index by index with the used counts. Applications absent from the check results
            // stay at 0.
            try
            {
                List<int> availableLicences = new List<int>();
                for (int i = 0; i < _LicencesManager.LicencedApplications.Count; ++i)
                {
                    availableLicences.Add(0);
                }
                // A failure while reading check results is logged but not propagated. Slots
                // already filled keep their value and the rest stay 0, so an array is still
                // returned.
                try
                {
                    // Récupère le nombre de licences logicielles pour toutes les applications
                    foreach (StateModels.ChannelState item in Licensing.LicenseGuard.BuildCheckResults())
                    {
                        // Labels that are not licensed applications are ignored. If a label
                        // repeats, the last amount wins.
                        if (_LicencesManager.LicencedApplications.Contains(item.Label))
                        {
                            availableLicences[_LicencesManager.LicencedApplications.IndexOf(item.Label)] = item.Amount;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex, YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(4554));
                }


                // Renvoi le résultat
                return availableLicences.ToArray();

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
        /// Renvoi l'identifiant de la clé USB
        /// </summary>
        /// <returns></returns>
        public string GetDongleIdent()
        {
            // Returns an empty string on failure, while CSecurityController.GetDongleIdent returns
            // null.
            try
            {
                // Renvoi l'ident de la clé
                return Licensing.LicenseGuard.ResolveSerial();
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // On renvoi une chaîne vide
                return "";
            }
        }
        #endregion
        /// <summary>
        /// Same steps as CSecurityController.SaveLicenceFile, but a failure returns -1 instead of
        /// -10.
        /// </summary>
        public int SaveLicenceFile(string content)
        {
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
                Licensing.LicenseGuard.ariteo2K5();

                return 0;
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);
                return -1;
            }
        }
    }
}
