/*
 * Saves a live phone connection as a stored call-log document and, once the call is closed, as a
 * call-history row, then fires real-time or closing notifications and optional missed-call mail.
 * The static save method runs as one pass: SIP and user guards first, then the speaker list is
 * built, then the document is found, created or reloaded under a lock on the connection. After
 * that, a caller-supplied old connection causes a delete-and-resave of the document, while the
 * normal path fills the CCall, picks the remote party, and saves. The connection object carries
 * all the state the steps share.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    public partial class CGenericConnection : INotifyPropertyChanged
    {
        #region public method

        /// <summary>
        /// Cette fonction permet de sauvegarder des objets CGenericCall en CCall.
        /// </summary>
        public static void save(CGenericConnection genericConnexion, bool sendMail, EApplication clientApp = EApplication.Unknown, CGenericConnection connexionToModify = null)
        {
            // The SIP save filter only runs when the process's entry module is one of these two
            // executables; any other host skips straight to the general checks.
            if ((Assembly.GetEntryAssembly().ManifestModule.Name == "TWService.exe") || (Assembly.GetEntryAssembly().ManifestModule.Name == "TWServiceSip.exe"))
            {
                // The contact is looked up by the connection's user Guid; with no match, both SIP
                // checks below are skipped and the call is saved normally.
                var contact = CContext.Database.Queryable<CContact>().FirstOrDefault(r => r.Guid == genericConnexion.m_userGuid);

                if (contact != null && contact.DefaultDevice != null && contact.DefaultDevice.Type == EDeviceType.Sip)
                {
                    // For a SIP default device, a OneNumber device is skipped when the user's
                    // active profile has OutSet "0". Any other SIP device is skipped when the
                    // server does not monitor its SIP configuration.
                    bool doNotSave = true;
                    if (contact.DefaultDevice.IsOneNumber)
                    {
                        doNotSave = (CContext.Controllers.User.GetActiveProfile(genericConnexion.m_userGuid)?.OutSet == "0");
                    }
                    else
                    {
                        doNotSave = !contact.DefaultDevice.SipConfiguration.IsMonitoredByServer;
                    }
                    CLogger.Debug("Sip Realtime - GotIt donotsave {0} isMonitoredByServer {1} IsOneNumber {2}", doNotSave, contact.DefaultDevice.SipConfiguration.IsMonitoredByServer, contact.DefaultDevice.IsOneNumber);
                    if (doNotSave)
                        return;
                }
                // This second check applies to every SIP default device, OneNumber ones included.
                // A OneNumber device that passed the profile test above is still dropped here when
                // its SIP configuration is not monitored by the server.
                if (contact != null && contact.DefaultDevice != null && contact.DefaultDevice.Type == EDeviceType.Sip)
                {
                    bool doNotSave = !contact.DefaultDevice.SipConfiguration.IsMonitoredByServer;
                    CLogger.Debug("Sip Realtime - WebTel donotsave {0} isMonitoredByServer {1} IsOneNumber {2}", doNotSave, contact.DefaultDevice.SipConfiguration.IsMonitoredByServer, contact.DefaultDevice.IsOneNumber);
                    if (doNotSave)
                        return;
                }
            }

            // Defaults to WebPhone and only changes on the modify path, where it keeps the call's
            // previous App for the log line.
            EApplication numApp = EApplication.WebPhone;

            // With no users, or a null first user, the method returns before m_IsSaved is set.
            // Later steps read m_Users[0] without checking it again.
            if ((genericConnexion.m_Users.Length == 0) || genericConnexion.m_Users[0] == null)
                return;
            // Outgoing calls to this exact public number are dropped unless that user is flagged
            // as red-listed.
            if ((genericConnexion.m_connectionDirection == EConnectionDirection.Outgoing) && (genericConnexion.m_Users[0].m_publicUserNumber == "+33950950") && genericConnexion.m_Users[0].m_IsRedList == false)
                return;
            // Speakers are built from the users only when the connection has none yet, so a second
            // save does not add them twice. Users for which getSpeakerFromContact returns null are
            // left out.
            if ((genericConnexion.m_speakers?.Count ?? 0) == 0)
            {
                foreach (var listUser in genericConnexion.m_Users)
                {
                    CSpeaker speaker = getSpeakerFromContact(listUser, genericConnexion);
                    if (speaker != null)
                    {
                        if (genericConnexion.m_speakers == null)
                        {
                            genericConnexion.m_speakers = new List<CSpeaker>();
                        }
                        genericConnexion.m_speakers.Add(speaker);
                    }
                }
            }
            #region  cmd save
            // Every document read and write below happens while holding a lock on the connection
            // object. The recursive save call further down runs on the same thread and re-enters
            // this lock, because C# lock is reentrant.
            lock (genericConnexion)
            {
                // Appel à ce stade du process je considère comme terminé
                genericConnexion.m_IsSaved = true;


                CLogger.Debug(" save current connexion [{0}] [{1}] [{2}] [{3}]", genericConnexion.m_deviceNumber ?? "", genericConnexion.m_doc == null, genericConnexion.m_doc?.OwnerGuid ?? "", genericConnexion.m_callLogId ?? "");


                // The document is found in this order: the one already held, if it has an owner;
                // then a stored document whose Guid equals this connection's m_callLogId; then,
                // only if none was found, the one named by connexionToModify's m_callLogId.
                if (genericConnexion.m_doc == null || string.IsNullOrEmpty(genericConnexion.m_doc.OwnerGuid))
                {
                    if (!string.IsNullOrEmpty(genericConnexion.m_callLogId))
                    {
                        genericConnexion.m_doc = CContext.Database.Queryable<CDocument>().FirstOrDefault(r => r.Guid == genericConnexion.m_callLogId);
                    }
                }

                if (genericConnexion.m_doc == null)
                {
                    if (connexionToModify != null && !string.IsNullOrEmpty(connexionToModify.m_callLogId))
                    {
                        genericConnexion.m_doc = CContext.Database.Queryable<CDocument>().FirstOrDefault(r => r.Guid == connexionToModify.m_callLogId);
                    }
                }

                CLogger.Debug(" save current connexion [{0}] [{1}] [{2}] [{3}] [{4}] [{5}]", genericConnexion.m_deviceNumber ?? "", connexionToModify?.m_callLogId ?? "",
                    genericConnexion.m_doc?.OwnerGuid ?? "", genericConnexion.m_doc?.Guid ?? "", genericConnexion.m_doc?.Call?.App.ToString() ?? "", genericConnexion.m_doc?.Call?.Guid ?? "");

                // For this connection id in the Terminated state, every open phone document of the
                // user whose call started within the last two hours is re-saved. Each pass
                // overwrites this same connection with the stored call's users, id, direction,
                // device and start times. Setting the id to "Queue" means the recursive save does
                // not take this branch again. The method then returns without saving the current
                // call.
                if (genericConnexion.m_connectionId == "MyExternalCallCall9624" && genericConnexion.m_currentState == EConnectionState.Terminated)
                {
                    // The cutoff uses local time from DateTime.Now. The stored TimeStart values
                    // are compared against it as they are.
                    var SearchDate = DateTime.Now.AddHours(-2);
                    foreach (var doc in CContext.Database.Queryable<CDocument>().Where(q => q.ActionType == (int)EActionType.Phone && q.OwnerGuid == genericConnexion.m_userGuid && q.IsOpen == true && q.Call != null && q.Call.TimeStart > SearchDate).ToList())
                    {
                        genericConnexion.m_Users = new CGenericUser[] { getSpeakerFromContact(doc.Call.Speakers, genericConnexion) };
                        genericConnexion.m_callLogId = doc.Guid;
                        genericConnexion.m_ccoId = genericConnexion.m_connectionId = "Queue";
                        genericConnexion.m_connectionDirection = (EConnectionDirection)doc.Call.IncomingCall;
                        genericConnexion.m_deviceNumber = doc.Call.Device;
                        genericConnexion.m_doc = doc;
                        genericConnexion.m_timeStart = doc.Call.TimeStart;
                        genericConnexion.m_timeStart1 = doc.Call.TimeStart1;
                        save(genericConnexion, true, clientApp);
                    }
                    return;
                }

                // A fresh document reuses m_callLogId as its Guid when one exists, so the call log
                // and the document share an identifier. Otherwise it gets a new GUID. Only the
                // owner is placed in the ACL list.
                if (genericConnexion.m_doc == null || string.IsNullOrEmpty(genericConnexion.m_doc.OwnerGuid))
                {
                    genericConnexion.m_doc = new CDocument();
                    genericConnexion.m_doc.Guid = !string.IsNullOrEmpty(genericConnexion.m_callLogId) ? genericConnexion.m_callLogId : System.Guid.NewGuid().ToString();
                    genericConnexion.m_doc.OwnerGuid = genericConnexion.m_userGuid;
                    genericConnexion.m_doc.CreateOn = DateTime.Now;
                    genericConnexion.m_doc.ActionType = EActionType.Phone;
                    genericConnexion.m_doc.Subject = "";
                    genericConnexion.m_doc.Acls = new List<string>();
                    genericConnexion.m_doc.Acls.Add(genericConnexion.m_userGuid);
                }

                CLogger.Debug(" save current connexion [{0}] [{1}] [{2}] [{3}] [{4}]", genericConnexion.m_deviceNumber ?? "", genericConnexion.m_connectionId ?? "", (genericConnexion.m_currentState.ToString() ?? ""), genericConnexion.m_doc?.Call?.Guid ?? "?", genericConnexion.m_callLogId ?? "");

                CCall callToModify = null;
                // A document without a Call gets a new CCall tagged with the client app and
                // device, and the document is marked open. That means the first save of a call
                // keeps it open unless it has already terminated.
                if (genericConnexion.m_doc != null && genericConnexion.m_doc.Call == null)
                {
                    CLogger.Debug(" m_doc != null && m_doc.Call == null");
                    callToModify = new CCall();
                    callToModify.App = clientApp;
                    callToModify.Device = genericConnexion.m_deviceNumber;
                    callToModify.Guid = !string.IsNullOrEmpty(genericConnexion.m_callLogId) ? genericConnexion.m_callLogId : System.Guid.NewGuid().ToString();
                    callToModify.UserGuid = genericConnexion.m_userGuid;
                    callToModify.UserName = "";
                    genericConnexion.m_doc.IsOpen = true;
                }
                else
                {
                    // In any other case the document is reloaded from the database by Guid,
                    // replacing the in-memory instance. If no stored copy exists, nothing is
                    // saved.
                    if (genericConnexion.m_doc != null)
                        genericConnexion.m_doc = CContext.Database.Queryable<CDocument>().FirstOrDefault(r => r.Guid == genericConnexion.m_doc.Guid);
                    if (genericConnexion.m_doc == null)
                        return;
                    if (connexionToModify != null)
                    {
                        CLogger.Debug(" connexionToModify != null");
                        // On the modify path the stored call is re-keyed. The document and call
                        // Guid become m_callLogId, or a new GUID, and App, device and user are
                        // overwritten. The old App is kept in numApp for logging only.
                        numApp = genericConnexion.m_doc.Call.App;

                        genericConnexion.m_doc.Guid = !string.IsNullOrEmpty(genericConnexion.m_callLogId) ? genericConnexion.m_callLogId : System.Guid.NewGuid().ToString(); ;
                        genericConnexion.m_doc.Call.App = clientApp;
                        genericConnexion.m_doc.Call.Device = genericConnexion.m_deviceNumber;
                        genericConnexion.m_doc.Call.Guid = genericConnexion.m_doc.Guid;
                        genericConnexion.m_doc.Call.UserGuid = genericConnexion.m_userGuid;
                        genericConnexion.m_doc.Call.UserName = "";
                    }
                    else
                    {
                        // Without a connection to modify, a reloaded document is marked closed
                        // here. The Terminated check below decides whether the save goes on.
                        genericConnexion.m_doc.IsOpen = false;
                    }

                    callToModify = genericConnexion.m_doc.Call;
                }

                if (connexionToModify != null)
                {
                    // The old document is deleted by connexionToModify's call-log id before the
                    // current one is saved. When both ids are equal, this order means the record
                    // is written again rather than lost. The results of both calls are only
                    // logged.
                    CResult res = CContext.Database.Delete<CDocument>(connexionToModify.m_callLogId);

                    CResult resultDocSave = CContext.Database.Save<CDocument>(genericConnexion.m_doc);
                    CLogger.Debug("[{0}][{1}][{2}][{3}][{4}][{5}][{6}][{7}]", genericConnexion.m_deviceNumber ?? "", numApp, genericConnexion.m_doc.Call.App, connexionToModify.m_callLogId, genericConnexion.m_doc?.Call?.Guid ?? "?", genericConnexion.m_callLogId ?? "", resultDocSave.Ok, res.Ok);
                }
                else
                {
                    // A closed document on a connection that is not yet Terminated is not written.
                    // Intermediate events on a reloaded call therefore change nothing until
                    // termination.
                    if (genericConnexion.m_doc.IsOpen == false && genericConnexion.m_currentState != EConnectionState.Terminated)
                    {
                        return;
                    }

                    callToModify.IncomingCall = (int)genericConnexion.m_connectionDirection;
                    // The call counts as unanswered (Success 0) when the end time equals the
                    // answer time TimeStart1, meaning no talk time was recorded.
                    if (genericConnexion.m_timeEnd == genericConnexion.m_timeStart1)
                        callToModify.Success = 0;
                    else
                        callToModify.Success = 1;
                    callToModify.TimeStart = genericConnexion.m_timeStart;
                    callToModify.TimeStart1 = genericConnexion.m_timeStart1;
                    callToModify.TimeEnd = genericConnexion.m_timeEnd;
                    // A queued call that was forwarded to a user is always marked successful,
                    // whatever the timestamps show.
                    if (genericConnexion != null && !string.IsNullOrWhiteSpace(genericConnexion.m_queueGuid) && genericConnexion.genericForwardedUser != null)
                    {
                        callToModify.Success = 1;
                    }

                    CLogger.Debug("[{0}][{1}][{2}][{3}][{4}][{5}][{6}]", genericConnexion.m_deviceNumber ?? "", genericConnexion.m_connectionId ?? "", (genericConnexion.m_currentState.ToString() ?? ""), (genericConnexion.genericForwardedUser == null), genericConnexion.m_callLogId ?? "", string.IsNullOrWhiteSpace(genericConnexion.m_queueGuid), genericConnexion?.m_speakers?.Count ?? 0);

                    #region Only use for enqueue call sent to a user instead of Queue
                    // For a queued call that was forwarded to a user, that user is resolved
                    // through the contacts controller. It is then appended to the speakers with
                    // cause RedirectedDestination, so it can be chosen as the remote party below.
                    if (genericConnexion.genericForwardedUser != null && !string.IsNullOrWhiteSpace(genericConnexion.m_queueGuid))
                    {
                        CContact user = genericConnexion.genericForwardedUser;
                        CContext.Controllers.Contacts.Resolve(ref user, genericConnexion.genericForwardedUser.m_publicUserNumber, genericConnexion.m_userGuid, genericConnexion.m_domainGuid);

                        CSpeaker otherSpeakerForEnqueueCall = getSpeakerFromContact(genericConnexion.genericForwardedUser, genericConnexion);
                        if (otherSpeakerForEnqueueCall != null)
                        {
                            otherSpeakerForEnqueueCall.Cause = ESpeakerCause.RedirectedDestination;
                            if (genericConnexion.m_speakers == null)
                            {
                                genericConnexion.m_speakers = new List<CSpeaker>();
                            }
                            genericConnexion.m_speakers.Add(otherSpeakerForEnqueueCall);
                        }
                        CLogger.Debug("[{0}][{1}][{2}][{3}]", genericConnexion.m_deviceNumber ?? "", genericConnexion.m_connectionId ?? "", (otherSpeakerForEnqueueCall == null), genericConnexion?.m_speakers?.Count ?? 0);
                    }
                    #endregion

                    // A CreateOn still equal to default(DateTime), year 1 at tick 0, is replaced
                    // with the current local time.
                    if (genericConnexion.m_doc.CreateOn.Ticks == new DateTime().Ticks)
                        genericConnexion.m_doc.CreateOn = DateTime.Now;

                    callToModify.Speakers = genericConnexion.m_speakers;
                    // The remote party is picked here. num1 tracks speakers whose phone has at
                    // least 7 characters and num tracks shorter ones. In each group the scan keeps
                    // the last Calling speaker and stops at the first Called one. A long-number
                    // match wins. With no match in either group the result is index 0.
                    int num = 0;
                    int num1 = -1;
                    int num2 = -1;
                    CLogger.Debug("[{0}][{1}][{2}][{3}][{4}]", genericConnexion.m_deviceNumber ?? "", genericConnexion.m_connectionId ?? "", (genericConnexion.m_currentState.ToString() ?? ""), (callToModify?.Speakers?.Count ?? 0), (genericConnexion.m_callLogId ?? ""));
                    // Example: speakers [Calling "1001", Called "0612345678"]. Index 0 is short
                    // and Calling, so num becomes 0. Index 1 is long and Called, so num1 becomes 1
                    // and the loop stops. num2 is 1, and the 10-digit speaker fills the To fields.
                    for (int index = 0; callToModify.Speakers != null && index < callToModify.Speakers.Count; index++)
                    {
                        if (callToModify.Speakers[index].Phone.Length >= 7)
                        {
                            if (callToModify.Speakers[index].Cause == ESpeakerCause.Calling)
                            {
                                num1 = index;
                                continue;
                            }
                            if (callToModify.Speakers[index].Cause == ESpeakerCause.Called)
                            {
                                num1 = index;
                                break;
                            }
                            continue;
                        }

                        if (callToModify.Speakers[index].Cause == ESpeakerCause.Calling)
                        {
                            num = index;
                        }
                        else if (callToModify.Speakers[index].Cause == ESpeakerCause.Called)
                        {
                            num = index;
                            break;
                        }
                    }
                    if (num1 > -1)
                        num2 = num1;
                    else
                        num2 = num;
                    // The bounds and null check guards index 0 when the speaker list is empty; in
                    // that case the To fields stay as they were.
                    if (callToModify.Speakers != null && callToModify.Speakers.Count > num2 && callToModify.Speakers[num2] != null)
                    {
                        genericConnexion.m_doc.ToGuid = (callToModify.Speakers[num2]).PersonGuid;
                        genericConnexion.m_doc.ToFirstName = (callToModify.Speakers[num2]).Firstname;
                        genericConnexion.m_doc.ToLastName = (callToModify.Speakers[num2]).Lastname;
                        genericConnexion.m_doc.ToPicture = (callToModify.Speakers[num2]).Picture;
                        genericConnexion.m_doc.ToPhone = (callToModify.Speakers[num2]).Phone;
                    }
                    // A Terminated connection closes the document before it is saved. The history,
                    // notification and mail steps below all depend on this closed state.
                    if (genericConnexion.m_doc.IsOpen && genericConnexion.m_currentState == EConnectionState.Terminated)
                        genericConnexion.m_doc.IsOpen = false;
                    genericConnexion.m_doc.Call = callToModify;
                    var resultDocSave = CContext.Database.Save<CDocument>(genericConnexion.m_doc);

                    CLogger.Debug("[{0}][{1}][{2}][{3}][{4}]", genericConnexion.m_deviceNumber ?? "", genericConnexion.m_connectionId ?? "", (genericConnexion.m_currentState.ToString() ?? ""), num2, (genericConnexion.m_doc?.IsOpen.ToString() ?? "?"));

                    if (genericConnexion.m_doc.IsOpen == false)
                    {
                        // A history row is written only once the document is closed. It copies the
                        // call's timing and success and splits TimeStart into year, month, day and
                        // hour fields for reporting.
                        CCallHistory cc = new CCallHistory();
                        cc.CallId = callToModify.Guid;
                        cc.IncomingCall = callToModify.IncomingCall;
                        cc.InternalCall = 0;
                        cc.DirectionCall = 0;
                        cc.Success = callToModify.Success;
                        cc.TimeStart = callToModify.TimeStart;
                        cc.TimeStart1 = callToModify.TimeStart1;
                        cc.TimeEnd = callToModify.TimeEnd;
                        // Each duration is a TimeSpan passed to convertInSecond. Total runs from
                        // start to end, ringing from start to answer, and speaking from answer to
                        // end.
                        cc.TimeTotal = convertInSecond(cc.TimeEnd - cc.TimeStart);
                        cc.TimeRinging = convertInSecond(cc.TimeStart1 - cc.TimeStart);
                        cc.TimeSpeaking = convertInSecond(cc.TimeEnd - cc.TimeStart1);
                        cc.CallYear = cc.TimeStart.Year;
                        cc.CallMonth = cc.TimeStart.Month;
                        cc.CallDay = cc.TimeStart.Day;
                        cc.CallDayOfMonth = cc.TimeStart.Day;
                        cc.CallHour = cc.TimeStart.Hour;
                        cc.N = 1;
                        cc.UserGuid = callToModify.UserGuid;
                        if (num2 != -1)
                        {
                            if (callToModify.Speakers != null && callToModify.Speakers.Count > num2 && callToModify.Speakers[num2] != null)
                            {
                                // When the chosen speaker has no PersonGuid, the contact Guid
                                // falls back to the phone number. This is the value GetByPerson
                                // below receives.
                                cc.ContactGuid = (callToModify.Speakers[num2]).PersonGuid;
                                if (string.IsNullOrEmpty(cc.ContactGuid))
                                    cc.ContactGuid = (callToModify.Speakers[num2]).Phone;
                                cc.ContactFirstName = (callToModify.Speakers[num2]).Firstname;
                                cc.ContactLastName = (callToModify.Speakers[num2]).Lastname;
                                cc.ContactCompanyName = (callToModify.Speakers[num2]).Company;
                                cc.ContactPhoneNumber = (callToModify.Speakers[num2]).Phone;
                            }
                            try
                            {
                                // Among the user's contacts for this person, the first one with a
                                // phone number whose reverse form matches the normalized number is
                                // kept. Contacts are ranked by source, Local first and Ldap just
                                // before any unlisted source. The winner's directory Guid and name
                                // are recorded. Failures here are logged and do not stop the
                                // history save.
                                CContact[] contactFromSpeaker = CContext.Controllers.Contacts.GetByPerson(cc.UserGuid, cc.ContactGuid);
                                if (contactFromSpeaker != null && contactFromSpeaker.Length != 0)
                                {
                                    string phoneReverse = CContext.Controllers.DialingPlan.NormalizeNumberForReverse(genericConnexion.m_domainGuid, cc.ContactPhoneNumber);
                                    CContact cF = contactFromSpeaker.OrderBy(t => (t.Source == CContact.ESource.Local) ? 0 : ((t.Source == CContact.ESource.Iris) ? 1 : ((t.Source == CContact.ESource.XivoPersonalWebServices) ? 2 : ((t.Source == CContact.ESource.Xivo) ? 3 : ((t.Source == CContact.ESource.Outlook) ? 4 : ((t.Source != CContact.ESource.Ldap) ? 6 : 5)))))).FirstOrDefault(t => t.PhoneNumbers.Any(t2 => t2.PhoneNumberReverse == phoneReverse));
                                    if (cF != null)
                                    {
                                        cc.ContactDirectoryGuid = cF.DirectoryInfos.DirectoryGuid;
                                        cc.ContactDirectoryName = CContext.Database.Queryable<CDirectory>().FirstOrDefault(q => q.Guid == cc.ContactDirectoryGuid)?.Name;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                CLogger.Error(e);
                            }
                            if (callToModify.Speakers != null && callToModify.Speakers.Count > num2 && callToModify.Speakers[num2] != null)
                            {
                                cc.ContactPhoneType = (callToModify.Speakers[num2]).Type.ToString();
                            }
                            // Each device field is set only when the matching call-log speaker
                            // exists. LastRedirectionDevice is set from the forwarded speaker and
                            // then overwritten by the last-redirected speaker when both are
                            // present.
                            if (genericConnexion.p_genericAlertingSpeakerCallLog != null)
                            {
                                cc.AlertingDevice = genericConnexion.p_genericAlertingSpeakerCallLog.m_publicUserNumber;
                            }
                            if (genericConnexion.p_genericCallingSpeakerCallLog != null)
                            {
                                cc.CallingDevice = genericConnexion.p_genericCallingSpeakerCallLog.m_publicUserNumber;
                            }
                            if (genericConnexion.p_genericCalledSpeakerCallLog != null)
                            {
                                cc.CalledDevice = genericConnexion.p_genericCalledSpeakerCallLog.m_publicUserNumber;
                            }
                            if (genericConnexion.p_genericAnsweringSpeakerCallLog != null)
                            {
                                cc.AnsweringDevice = genericConnexion.p_genericAnsweringSpeakerCallLog.m_publicUserNumber;
                            }
                            if (genericConnexion.p_genericForwardedSpeakerCallLog != null)
                            {
                                cc.LastRedirectionDevice = genericConnexion.p_genericForwardedSpeakerCallLog.m_publicUserNumber;
                            }
                            if (genericConnexion.p_genericLastRedirectedSpeakerCallLog != null)
                            {
                                cc.LastRedirectionDevice = genericConnexion.p_genericLastRedirectedSpeakerCallLog.m_publicUserNumber;
                            }
                        }
                        // Phone numbers longer than 9 characters set InternalCall to 1. Shorter or
                        // null numbers leave it at 0.
                        if (cc.ContactPhoneNumber?.Length > 9)
                        {
                            cc.InternalCall = 1;
                        }
                        else
                        {
                            cc.InternalCall = 0;
                        }

                        CContext.Database.Save<CCallHistory>(cc);


                        // For an incoming queue call owned by someone other than the queue, the
                        // same history object is saved a second time. Before that, its Guid is
                        // cleared and its UserGuid set to the queue. The external-database write
                        // and the export then receive this queue-owned instance.
                        if (string.IsNullOrWhiteSpace(genericConnexion.m_queueGuid) == false && genericConnexion.m_userGuid != genericConnexion.m_queueGuid && genericConnexion.m_connectionDirection == EConnectionDirection.Incoming) // QUEUE
                        {
                            cc.Guid = "";
                            cc.UserGuid = genericConnexion.m_queueGuid;
                            CContext.Database.Save<CCallHistory>(cc);
                        }
                        saveToExternalDB(genericConnexion, cc);

                        CGenericExportCallLog.Instance.Export(cc, genericConnexion);
                    }

                    CLogger.Debug("[{0}][{1}][{2}][{3}]", genericConnexion.m_deviceNumber ?? "", genericConnexion.m_connectionId ?? "", (genericConnexion.m_currentState.ToString() ?? ""), (genericConnexion.m_doc?.IsOpen.ToString() ?? "?"));
                    // Both follow-ups run on the thread pool and are not awaited. An open document
                    // pushes a real-time update and a closed one sends the closing notification,
                    // while save goes on or returns at once.
                    if (genericConnexion.m_doc.IsOpen == true)
                    {
                        Task.Run(genericConnexion.updateRealTime);
                    }
                    else
                    {
                        Task.Run(genericConnexion.sendNotif);
                    }
                    // A closed call with Success 0 and IncomingCall 0 counts as missed, and it
                    // updates one notification per owner with action type Phone. A new
                    // notification starts at "1". An existing one has its Parameter parsed as an
                    // integer and incremented, for example "3" becomes "4", and Summary mirrors
                    // it.
                    if (genericConnexion.m_doc.IsOpen == false && callToModify.Success == 0 && callToModify.IncomingCall == 0)
                    {
                        CNotification notification = CContext.Database.Queryable<CNotification>().Where(q => q.OwnerGuid == genericConnexion.m_doc.OwnerGuid && q.ActionType == EActionType.Phone).FirstOrDefault();
                        if (notification == null)
                        {
                            notification = new CNotification();
                            notification.Acls = new List<string>();
                            notification.Acls.Add(genericConnexion.m_doc.OwnerGuid);
                            notification.ActionType = EActionType.Phone;
                            notification.CreatedAt = DateTime.Now;
                            notification.NotifGuid = "notification-missed-call" + genericConnexion.m_doc.OwnerGuid;
                            notification.OwnerGuid = genericConnexion.m_doc.OwnerGuid;
                            notification.Parameter = "1";
                            notification.Summary = notification.Parameter;
                        }
                        else
                        {
                            int num3 = Convert.ToInt32(notification.Parameter) + 1;
                            notification.Parameter = num3.ToString();
                            notification.Summary = notification.Parameter;
                            notification.CreatedAt = DateTime.Now;
                        }
                        CContext.Controllers.Notifications.SendNotification(notification, true);
                    }

                    // Missed-call mail only happens when the caller asked for it. The recursive
                    // save above always passes true.
                    if (!sendMail)
                        return;

                    // Envoi de mail
                    ClTrace.WriteLine("genericConnexion - " + genericConnexion.m_doc.IsOpen.ToString() + " - " + callToModify.Success + " - " + callToModify.IncomingCall);
                    if (genericConnexion.m_doc.IsOpen == false && callToModify.Success == 0 && callToModify.IncomingCall == 0) //EStatus.Missed
                    {
                        try
                        {
                            // Mail is sent when the user's SYS_MAIL_MISSED_CALL is true and the
                            // first user's number is not in the domain's media-device list. In
                            // addition, either SYS_MAIL_MISSED_EXT_CALL must be false or the
                            // dialing plan must judge that number external. Errors are traced and
                            // swallowed.
                            if (CContext.Controllers.Parameters.GetValue<bool>("SYS_MAIL_MISSED_CALL", false, genericConnexion.m_userGuid, null))
                            {
                                if (!IsDeviceNumberInMediaDevicesList(genericConnexion.m_domainGuid, genericConnexion.m_Users[0].m_publicUserNumber))
                                {
                                    if (!CContext.Controllers.Parameters.GetValue<bool>("SYS_MAIL_MISSED_EXT_CALL", false, genericConnexion.m_userGuid, null) || CContext.Controllers.DialingPlan.IsNumberExternal(genericConnexion.m_domainGuid, genericConnexion.m_Users[0].m_publicUserNumber))
                                    {
                                        CContext.Controllers.Actions.SendEmailForNoAnswerCall(genericConnexion.m_userGuid, genericConnexion.m_Users[0].PersonGuid, genericConnexion.m_Users[0].m_UserInfoDisplay, genericConnexion.m_Users[0].m_publicUserNumber, genericConnexion.m_timeStart);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ClTrace.WriteLine("RealTimeAppliClient - Error Call Sendmail/SMS - " + ex.Message);
                        }
                    }
                }
            }
            #endregion
        }
        #endregion
    }
}
