using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TWS_Database;
using TWS_Context;
using TWS_Logger;
using TWS_Constants;

namespace TWS_SecurityController
{
    /// <summary>
    /// Gère les licences qui ne sont pas fournie par le dongle (les licences logicielles)
    /// </summary>
    public class CLicencesManager
    {
        #region Singleton

        /// <summary>
        /// L'instance unique de la classe
        /// </summary>
        private static CLicencesManager _Instance = null;

        /// <summary>
        /// Récupère l'instance unique de la classe (Singleton)
        /// </summary>
        public static CLicencesManager Instance
        {
            // Created on first access and reused by every later call, so the licensed-application
            // list is built once for all callers.
            get
            {
                // Instanciation à la volée
                if (_Instance == null)
                {
                    _Instance = new CLicencesManager();
                }

                // Renvoi de l'instance unique
                return _Instance;
            }
        }

        /// <summary>
        /// Constructeur
        /// </summary>
        public CLicencesManager()
        {
            // Initialise la liste des licences logicielles
            _LicencedApplications = new List<string>(new string[]
                                                          {
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1134),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1938),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1234),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1902),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1658),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1556),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1574),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1640),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1622),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1676),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1956),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1920),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(746),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(772),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(2010),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1694),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1974),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(1992),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3192),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3328),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3346),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3364),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3382),
                                                              YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3400)
                                                          });
        }

        #endregion

        #region Propriétés publiques

        /// <summary>
        /// Le nom des applications (Nom court) sur lesquelles le logiciel est licencié
        /// </summary>
        public List<string> LicencedApplications { get { return _LicencedApplications; } }

        #endregion

        #region Variables privées

        /// <summary>
        /// Le nom des applications (Nom court) sur lesquelles le logiciel est licencié
        /// </summary>
        private List<string> _LicencedApplications;

        #endregion

        #region Méthode privées

        /// <summary>
        /// Récupère le nombre de licences utilisées (pour toutes les applications pour lesquels le système est licencié)
        /// </summary>
        /// <returns></returns>
        private int[] GetUsedLicencesCount()
        {
            // Returns one count per entry of _LicencedApplications, in the same order, so callers
            // can pair it index by index with GetAvailableLicences. Any exception is logged and
            // gives null.
            try
            {
                // Récupère le nombre de licences utilisées
                List<int> temp = new List<int>();
                // Each application costs one database count: the number of CUserLicence rows whose
                // Applications contains that short name.
                foreach (string licencedApplication in _LicencedApplications)
                {
                    temp.Add(TWS_Context.CContext.Database.Queryable<CUserLicence>().Count(userLicence => userLicence.Applications.Contains(licencedApplication)));
                }
                // This entry is reduced to a yes/no value: 1 if any user holds it, else 0 (5 users
                // count as 1). The literal must be in the list, otherwise IndexOf gives -1, the
                // indexer throws and the method returns null.
                temp[_LicencedApplications.IndexOf(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3192))] = temp[_LicencedApplications.IndexOf(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3192))] > 0 ? 1 : 0;
                // For these two entries the database count from the loop is replaced by the
                // channel counts from CChannelLicencesManager.
                temp[_LicencedApplications.IndexOf(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(746))] = CChannelLicencesManager.GetAudioChannelUsedCount();
                temp[_LicencedApplications.IndexOf(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(772))] = CChannelLicencesManager.GetVideoChannelUsedCount();

                // Renvoi des licences utilisées
                return temp.ToArray();
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // Arrête là
                return null;
            }
        }

        #endregion

        #region Méthodes publiques

        /// <summary>
        /// Récupère la liste des licences utilisées sur ce server
        /// </summary>
        /// <returns></returns>
        public CLicenceInfos[] GetLicencesStatus()
        {
            // Builds one CLicenceInfos per licensed application, in list order. If either count
            // array is null or shorter than the list, the loop throws and the result is null.
            try
            {

                // Récupère le nom des applications
                List<CApplication> applications = TWS_Context.CContext.Database.Queryable<CApplication>().ToList();

                // Initialise la liste des informations qui sera renvoyée
                List<CLicenceInfos> licencesInfos = new List<CLicenceInfos>();

                // Récupère le nombre de licences utilisées par applications
                int[] usedLicencesCount = GetUsedLicencesCount();

                // Récupère le nombre de logiciels total par applications
                int[] numberOfSoftwareByApplication = new CSecurityManagerSvc().GetAvailableLicences();
                // Recopie les informations dans le tableau à envoyer
                for (int licenceIndex = 0; licenceIndex < _LicencedApplications.Count; licenceIndex++)
                {
                    // Récupère le nom de l'application
                    string applicationName = applications.Where(a => a.ShortName == _LicencedApplications[licenceIndex]).Select(a => a.Name).FirstOrDefault() ?? _LicencedApplications[licenceIndex];

                    // Crée le résultat à renvoyer
                    CLicenceInfos temp = new CLicenceInfos();
                    // Application keeps the short name. ApplicationName is the Name of the
                    // CApplication whose ShortName matches, or the short name itself when none
                    // matches.
                    temp.Application = _LicencedApplications[licenceIndex];
                    temp.AvailableLicences = numberOfSoftwareByApplication[licenceIndex];
                    temp.UsedLicences = usedLicencesCount[licenceIndex];
                    // This goes negative when usage exceeds availability: 3 available and 5 used
                    // gives -2.
                    temp.FreeLicenced = numberOfSoftwareByApplication[licenceIndex] - usedLicencesCount[licenceIndex];
                    temp.ApplicationName = applicationName;
                    licencesInfos.Add(temp);
                }

                // Renvoi le résultat
                return licencesInfos.ToArray();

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
        /// Vérifie que les licences utilisées ne dépassent pas les licences disponibles
        /// </summary>
        /// <returns></returns>
        public int Clean()
        {
            // Returns 0 when no application uses more than it has, -11 when at least one does, and
            // -1 on an exception. The service loop reacts only to -11.
            try
            {
                applicationShortNameToColumnName(_LicencedApplications);

                // Récupère le nombre de logiciels autorisés obtenus avec le dongle
                int[] numberOfUsedSoftwareByApplication = GetUsedLicencesCount();
                int[] numberOfSoftwareByApplication = new CSecurityManagerSvc().GetAvailableLicences();
                bool ok = true;

                StringBuilder stringBuilder = new StringBuilder();
                // With an empty array ok stays true and 0 is returned. A null array from
                // GetUsedLicencesCount throws here and ends in the catch with -1.
                if (numberOfUsedSoftwareByApplication.Length > 0)
                {
                    for (int i = 0; i < _LicencedApplications.Count; i++)
                    {
                        // ok only goes from true to false. After the first over-used application,
                        // every later log line shows False even for applications within their
                        // limit.
                        ok = ok && numberOfUsedSoftwareByApplication[i] <= numberOfSoftwareByApplication[i];
                        stringBuilder.AppendLine(_LicencedApplications[i] + YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3210) + numberOfUsedSoftwareByApplication[i].ToString() +
                        YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3230) + numberOfSoftwareByApplication[i].ToString() + YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3260) + ok.ToString());
                    }
                }

                if (ok)
                {
                    // Arrêt normal

                    return 0;
                }
                else
                {
                    // Arrêt erreur

                    // Loggue l'erreur
                    CLogger.Error(YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3276) + Environment.NewLine +
                                  stringBuilder.ToString());
                    // Kept separate from -1 so the caller can tell over-use apart from a failure.
                    return -11;
                }
            }
            catch (Exception ex)
            {
                // Loggue l'erreur
                CLogger.Error(ex);

                // Erreur
                return -1;
            }

        }

        /// <summary>
        /// The column name is the literal prefix plus the 1-based list position, padded to two
        /// digits. The third entry gets the suffix "03", and a name not in the list gets "00".
        /// </summary>
        public string applicationShortNameToColumnName(string applicationShortName)
        {
            return YjX67mq3cCbr4SC9UV.Literals.mPL1auOhl4(3318) + (_LicencedApplications.IndexOf(applicationShortName) + 1).ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Results come in the collection's enumeration order. Duplicate names map to the same
        /// column.
        /// </summary>
        public List<string> applicationShortNameToColumnName(ICollection<string> applicationShortNames)
        {
            List<string> table = new List<string>();
            foreach (string app in applicationShortNames)
            {
                table.Add(applicationShortNameToColumnName(app));
            }
            return table;
        }

        #endregion
    }
}
