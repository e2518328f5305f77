/*
 * Runs the forwarding-rule script for one queued call. StartScript copies the call details from
 * the first queued connection object, loads per-user parameters, finds the rule that applies now
 * for this caller, and then diverts the call, clears it, or keeps waiting through PJSIPService
 * requests. Before acting, DectectCircularForward follows the forward chain for up to the
 * configured number of hops so the call is not sent back to its own device.
 * PlayMessageAndTransferTo can play a media file first. State lives in instance fields that
 * StartScript fills, so the other methods rely on it having run first.
 */
namespace Telvirex.TWS.Server.SIP.Script
{
    #region using

    using Telvirex.TWS.GenericClass;
    using Telvirex.TWS.Server.SIP;
    using PlugIn;
    using TWS_Constants;
    using TWS_Database;
    using TWS_Logger;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    #endregion

    /// <summary>
    /// Holds the state of one call while its forwarding rule is evaluated. Most fields are filled
    /// by StartScript and ScriptGetParameters and then read by the helper methods, so one instance
    /// serves one call at a time.
    /// </summary>
    public class TWS_MainScriptRUL
    {
        #region Properties
        /// <summary>
        /// Call identity copied from the first queued connection object: call object id, its state
        /// as text, the queue's device number, connection id, caller display number and the number
        /// of the user who last redirected the call. The two Guid number fields are not set in the
        /// shown code.
        /// </summary>
        public string _device;
        public string _id;
        public string _state;
        public string _cnDir;
        public string _cnId;
        public string _callLogId;
        public string _callerNber;
        public string _callerNberGuid;
        public string _contactNberWhoDivert;
        public string _contactNberWhoDivertGuid;
        public string _userGuid;

        /// <summary>
        /// Queue passed to StartScript. It supplies the user and domain guids and is the target for
        /// the authorization lookup in the busy check.
        /// </summary>
        private CPhoneQueue _queueTWSObj;
        /// <summary>
        /// Internal or External, depending on whether the dialing plan treats the caller number as
        /// external. It is passed to every rule search, including the ones in the circular check.
        /// </summary>
        private ENumMapNumberType _userNumType;
        private string _domainGuid;
        /// <summary>
        /// Time used for the rule search, reset on each pass of the StartScript loop.
        /// DectectCircularForward reuses it so the forward chain is checked against the same
        /// moment.
        /// </summary>
        private DateTime _theDate;

        //Global configurations
        private string _app;
        /// <summary>
        /// Flags loaded for the RUL application. TRANSFERVERIFICATION is refreshed from parameters
        /// in StartScript; the rest keep their defaults in the shown code.
        /// </summary>
        private bool _TRANSFERVERIFICATION;
        private bool _NOSIPDIVERTINGUSER;
        private bool _SIPEXTERNAL0FORMEDIA;
        private EVoiceMailType _VOICEMAILTYPE;
        private EProtocol _userDefaultProtocole;
        private EMediaProtocol _userDefaultMediaProtocole;
        /// <summary>
        /// DeleteTmpRecord spins until this becomes true before it deletes any recording.
        /// </summary>
        private bool _startDelete;
        /// <summary>
        /// Static, so it is shared by every script instance. The first constructor call creates it.
        /// </summary>
        private static Dictionary<String, List<string>> _domainDevicesNumberDic;

        //RUL script version
        string version = "1.0.1";
        //Recorded media file location
        private string FileToRecMp3;
        /// <summary>
        /// Paths of temporary recordings. DeleteTmpRecord removes each of them unless it is the
        /// stored copy.
        /// </summary>
        private string FileToRecWav;
        private string FileToRecSpx;
        private string FileToRecStored;

        //Emergency number configured for the device
        string _ENBER = "9";
        // Emergency number called X times
        int _ENBERCALLTIMES = 2;
        //Circular Transfert Test, the amount of time diverted between device
        int _CIRCULARLEVEL = 2;

        /// <summary>
        /// Declared in seconds. StartScript multiplies the configured value by 1000, so from then
        /// on it holds milliseconds, for example 15 becomes 15000.
        /// </summary>
        int _WAITTIMENOREPLY = 15;
        /// <summary>
        /// Facility code for forwarding to a message. PlayMessageAndTransferTo gives up with -251
        /// only when this is empty and no voicemail contact was found.
        /// </summary>
        String _FACILITYFORWARDTOMSG = "*34";

        #endregion
        #region ctor
        /// <summary>
        /// Creates the shared device dictionary on first construction and leaves it in place for
        /// later instances.
        /// </summary>
        public TWS_MainScriptRUL()
        {
            if (_domainDevicesNumberDic == null)
                _domainDevicesNumberDic = new Dictionary<string, List<string>>();
        }
        #endregion
        #region methods
        /// <summary>
        /// Reads only cco[0]. An empty array throws, and StartScript's catch absorbs that. The user
        /// and domain guids come from _queueTWSObj, so it must be assigned first; the
        /// null-conditional reads leave both guids null when there is no queue.
        /// </summary>
        public void ScriptGetParameters(CGenericQueuedCCo[] cco)
        {

            _id = cco[0].m_ccoId;
            _state = cco[0].m_ccoState.ToString();
            _device = cco[0].m_QueueConnections.m_deviceNumber;
            // The direction is always recorded as EXTERNAL_OUT, whatever the connection.
            _cnDir = EConnectionDirection.EXTERNAL_OUT.ToString();
            _cnId = cco[0].m_QueueConnections.m_connectionId;
            if (cco[0].m_QueueConnections.m_Users != null)
                _callerNber = cco[0].m_QueueConnections.m_Users.m_UserDisplay;

            // The diverting user's number is taken only when both the user and the last redirected
            // user are present; otherwise it stays null and the rule search gets no diverter.
            if (cco[0].m_QueueConnections.m_Users != null && cco[0].m_QueueConnections.genericLastRedirectedUser != null)
                _contactNberWhoDivert = cco[0].m_QueueConnections.genericLastRedirectedUser.m_UserDisplay;

            // _queueTWSObj is assigned by StartScript just before this call. The null-conditional
            // reads keep a missing queue from throwing here, so StartScript can log the case and
            // return.
            _userGuid = _queueTWSObj?.Guid;
            _domainGuid = _queueTWSObj?.DomainGuid;
            CLogger.Debug("m_Id: {0}", _id);
            CLogger.Debug("m_Device: {0}", _device);
            CLogger.Debug("m_State: {0}", _state);
            CLogger.Debug("m_CnDir: {0}", _cnDir);
            CLogger.Debug("m_User: {0}", _callerNber);
            CLogger.Debug("m_User2: {0}", _contactNberWhoDivert);
            CLogger.Debug("m_UserGuid= {0}", _userGuid);
            CLogger.Debug("m_DomainGuid= {0}", _domainGuid);
        }

        //EntryPoint Function:
        public void StartScript(CPhoneQueue phoneQueue, long startTime, CGenericQueuedCCo[] ccoParam)
        {
            // def
            bool bExited = false;
            bool? busyState = null;
            bool _CIRCULATRULES = false;
            long iEndTime;
            CRule foundRule = null;
            List<string> overTakenRules = new List<string>();

            CLogger.Debug("");
            //Init Global parameters
            try
            {
                // The queue must be stored before ScriptGetParameters, which reads its guids. The
                // null check comes afterwards so the log line can still show the device and
                // caller.
                _queueTWSObj = phoneQueue;
                ScriptGetParameters(ccoParam);
                _app = CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.RUL);

                if (_queueTWSObj == null)
                {
                    CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  PhoneQueue not exists : " + _userGuid);
                    return;
                }

                var dbg = DateTime.Now;
                // Each parameter is looked up for this user under the RUL application, with the
                // current field value as the fallback default.
                _TRANSFERVERIFICATION = TWS_Context.CContext.Controllers.Parameters.GetValue<bool>("TRANSFERVERIFICATION", _TRANSFERVERIFICATION, _userGuid, _app);

                _ENBER = TWS_Context.CContext.Controllers.Parameters.GetValue("EMERGENCYNUMBER", _ENBER, _userGuid, _app);
                _ENBERCALLTIMES = TWS_Context.CContext.Controllers.Parameters.GetValue<int>("EMERGENCYNUMBERCALLTIMES", _ENBERCALLTIMES, _userGuid, _app);
                _CIRCULARLEVEL = TWS_Context.CContext.Controllers.Parameters.GetValue<int>("CIRCULARLEVEL", _CIRCULARLEVEL, _userGuid, _app);
                // Converted to milliseconds here, because the no-answer wait below works in
                // milliseconds.
                _WAITTIMENOREPLY = TWS_Context.CContext.Controllers.Parameters.GetValue<int>("WAITTIMENOREPLY", _WAITTIMENOREPLY, _userGuid, _app) * 1000;
                _FACILITYFORWARDTOMSG = TWS_Context.CContext.Controllers.Parameters.GetValue("FACILITYFORWARDTOMSG", _FACILITYFORWARDTOMSG, _userGuid, _app);
                var dbg2 = DateTime.Now - dbg;
                CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  getting params took " + dbg2.TotalSeconds.ToString() + " s");
                // The number type decides which rule set applies: rules can target internal or
                // external callers separately.
                if (TWS_Context.CContext.Controllers.DialingPlan.IsNumberExternal(_domainGuid, _callerNber))
                {
                    _userNumType = ENumMapNumberType.External;
                }
                else
                {
                    _userNumType = ENumMapNumberType.Internal;

                }
                // The loop repeats only for the busy-check forward types, when no authorized user
                // is busy. Every other outcome leaves busyState null or sets bExited, which ends
                // the loop after one pass.
                do
                {
                    busyState = null;
                    _theDate = System.DateTime.Now;
                    // Rules already tried in earlier passes are excluded through overTakenRules,
                    // so each pass can return the next matching rule.
                    CResult<CRule> res = TWS_Context.CContext.Controllers.Rules.FindTheRuleForRULScript(_userGuid, _theDate, _callerNber, _contactNberWhoDivert, _userNumType, overTakenRules.ToArray());
                    if (res != null)
                        foundRule = res.Result;

                    iEndTime = DateTime.Now.Ticks;
                    // Elapsed time since the script started, in milliseconds, computed from
                    // DateTime ticks.
                    CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Durée = {0} ms", new TimeSpan(iEndTime - startTime).TotalMilliseconds);

                    #region With Rules
                    if (foundRule != null)
                    {
                        CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Valid Rule Found: {0} - {1} should be forwarded to {2}", foundRule.Name, _callerNber, foundRule.ForwardNumber);

                        if (foundRule != null)
                        {
                            CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  DectectCircularForward : device = {0} - user = {1} - user2 = {2} - circularLevel = {3}", _device, _callerNber, _contactNberWhoDivert, _CIRCULARLEVEL);
                            var cr1 = DateTime.Now;
                            // Checked before any media is played or any divert happens. A detected
                            // loop ends the script without touching the call.
                            _CIRCULATRULES = DectectCircularForward(_device, _callerNber, _contactNberWhoDivert);
                            var cr2 = DateTime.Now - cr1;
                            CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  DectectCircularForward : device = {0} - result = {1} - getting circulard forward took " + cr2.TotalSeconds.ToString() + " s", _device, _CIRCULATRULES);
                            if (_CIRCULATRULES)
                            {
                                CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  {0} - Rule is not applied because risk of circular rules", _device);
                                // Fin du script
                                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - " + ".......-------------------------------........");
                                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - " + ".......::::: TWS RulesServer END ::::::.......");
                                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - " + ".......-------------------------------........");
                                // This return leaves from inside the try, so it logs its own end
                                // markers; the markers after the catch are never reached on this
                                // path.
                                return;
                            }

                            CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  device {0} - ForwardType: type is {1}", _device, foundRule.ForwardType.ToString());
                            var st1 = DateTime.Now;
                            // A media file is played before the forward type is handled. When the
                            // forward target is the EndUser name, it plays once and then clears
                            // the call; otherwise it plays in a loop while the switch below
                            // decides.
                            if (!string.IsNullOrWhiteSpace(foundRule.ForwardMediaFileGuid))
                            {
                                var isCleaArConnection = (foundRule.ForwardNumber.ToLower() == ETWSGlobalName.EndUser.ToString().ToLower());
                                PlayMessageAndTransferTo(foundRule, isCleaArConnection);
                            }

                            // st1 and st2 bracket the playback, and the no-answer wait later
                            // subtracts that time from its own budget.
                            var st2 = DateTime.Now;

                            switch (foundRule.ForwardType)
                            {
                                // These types act at once: the call is diverted or cleared right
                                // after the switch.
                                case EForwardType.TYPE_UNCONDITIONAL:
                                case EForwardType.TYPE_IFBUSY:
                                case EForwardType.TYPE_D:
                                    {
                                        bExited = true;
                                    }
                                    break;
                                // These types wait up to the no-answer time and act only if the
                                // call is still ringing or connected on the same connection when
                                // the wait runs out.
                                case EForwardType.TYPE_IFNOANSWER:
                                case EForwardType.TYPE_IFNOANSWER_TEP:
                                case EForwardType.TYPE_BNE:
                                    {
                                        bool isEnd = false;
                                        int delta = Convert.ToInt32((st2 - st1).TotalMilliseconds);
                                        // Removes the playback time from the wait. Example: wait
                                        // 15000 ms and delta 4200 gives 10800. If delta is 1000 ms
                                        // or less, the wait is unchanged. If delta exceeds the
                                        // wait, the wait becomes 0.
                                        _WAITTIMENOREPLY = (delta > 1000 && _WAITTIMENOREPLY > delta) ? _WAITTIMENOREPLY - delta : (delta > _WAITTIMENOREPLY) ? 0 : _WAITTIMENOREPLY;
                                        int count = _WAITTIMENOREPLY / 3000;

                                        CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Waiting {0}ms (d={1}) before excuting the script : TWS_WaitForNoAnswer", _WAITTIMENOREPLY, delta);
                                        // Rounds the slice count up. Example: 10800 ms gives 3
                                        // full slices plus a remainder of 1800, so 4 slices.
                                        if (_WAITTIMENOREPLY % 3000 != 0)
                                            count++;
                                        // Builds the slice lengths, for example 3000, 3000, 3000
                                        // and 1800 for 10800 ms. A wait of 0 gives an empty array,
                                        // so no polling happens and the call is never diverted on
                                        // this path.
                                        int[] nbSec = new int[count];
                                        if (count > 0)
                                        {
                                            for (int i = 0; i < count - 1; i++)
                                                nbSec[i] = 3000;
                                            if (_WAITTIMENOREPLY % 3000 != 0)
                                                nbSec[count - 1] = _WAITTIMENOREPLY % 3000;
                                            else if (_WAITTIMENOREPLY != 0)
                                                nbSec[count - 1] = 3000;
                                            else
                                                nbSec[count - 1] = 0;
                                        }

                                        // After each slice the device's call objects are queried
                                        // again. The loop stops early when the call is gone or, on
                                        // the last slice, when it qualifies for forwarding.
                                        for (int i = 0; nbSec != null && i < nbSec.Length; i++)
                                        {
                                            CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Waiting now {0}ms and continue", nbSec[i]);
                                            Thread.Sleep(nbSec[i]);
                                            CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  TWS_QueryCCosByDevice({0},{1})", _device, _id);
                                            // Returns null when the query throws. That case is
                                            // treated the same as an empty result: the call is
                                            // taken as cleared.
                                            CGenericCCo[] cco = TWS_QueryCCosByDevice(_device);

                                            if (cco != null && cco.Length > 0)
                                            {
                                                for (int j = 0; j < cco.Length; j++)
                                                {
                                                    CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  TWS_QueryConnection return ({0})", cco[j].m_ccoState);
                                                    // True only on the last slice. Example: with 10800
                                                    // ms, slice index 3 gives 12000 >= 10800, while
                                                    // index 2 gives 9000. The forward decision is made
                                                    // only once the full wait has passed.
                                                    if ((i + 1) * 3000 >= _WAITTIMENOREPLY)
                                                    {
                                                        if ((cco[j].m_ccoState == ECCoState.DELIVERED) || (cco[j].m_ccoState == ECCoState.ESTABLISHED))
                                                        {
                                                            if (cco[j].m_Connections != null && cco[j].m_Connections.Length > 0)
                                                            {
                                                                foreach (var c in cco[j].m_Connections)
                                                                {
                                                                    // The connection must be the original one, and its
                                                                    // first user number must equal the caller number,
                                                                    // with leading and trailing asterisks and spaces
                                                                    // removed from both sides.
                                                                    if (c.m_connectionId == _cnId && c.m_Users != null && c.m_Users.Length > 0 && c.m_Users[0].m_publicUserNumber.Trim('*').Trim(' ') == _callerNber.Trim('*').Trim(' '))
                                                                    {
                                                                        CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Executing the script now");
                                                                        bExited = true;
                                                                        break;
                                                                    }
                                                                }
                                                                if (bExited) break;
                                                            }
                                                        }
                                                    }
                                                    // A failed call object ends the wait at once,
                                                    // without forwarding.
                                                    if (cco[j].m_ccoState == ECCoState.FAILED)
                                                    {
                                                        isEnd = true;
                                                        CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The script won't be executed - connection cleared");
                                                        break;
                                                    }
                                                    if (cco[j].m_Connections != null && cco[j].m_Connections.Length > 0)
                                                    {
                                                        foreach (var c in cco[j].m_Connections)
                                                        {

                                                            // Any state outside the listed ringing, answered and
                                                            // connected ones means the original connection went
                                                            // away. The break leaves only this foreach; the
                                                            // isEnd check after the call-object loop then stops
                                                            // the waiting.
                                                            if (c.m_connectionId == _cnId && c.m_currentState != EConnectionState.MEDIA_SERVER_CONN && c.m_currentState != EConnectionState.OUTGOING_CALL_PROGRESS && c.m_currentState != EConnectionState.ANSWERED && c.m_currentState != EConnectionState.INCOMING_CALL && c.m_currentState != EConnectionState.OUTGOING_CALL && c.m_currentState != EConnectionState.CONNECTED && c.m_currentState != EConnectionState.ALERTED)
                                                            {
                                                                isEnd = true;
                                                                CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The script won't be executed - connection not delivered");
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The script won't be executed, for the instant");
                                                }
                                                if (bExited || isEnd) break;
                                            }
                                            else
                                            {
                                                // No call objects left for the device means the call
                                                // has already ended.
                                                isEnd = true;
                                                CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  cco = null - The script won't be executed - connection cleared");
                                                break;
                                            }
                                        }
                                    }
                                    break;
                                // Busy-check types: the rule applies only if every user authorized
                                // for the queue is busy. Otherwise the rule is marked as taken and
                                // the loop searches again without it.
                                case EForwardType.TYPE_dPCV:
                                case EForwardType.TYPE_dPCS:
                                case EForwardType.TYPE_dPCI:
                                    CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  TWS_QueryCCosByDevice({0},{1})", _device, _id);
                                    // Returns true only when all authorized users are connected.
                                    // It returns null when there is no queue, no authorized user
                                    // or an error; null ends the loop without forwarding, because
                                    // the while condition needs a non-null false.
                                    busyState = TWS_GetBusyStateOfAllUsersAuthorizedForQueue(_device);
                                    // pour d*35
                                    if (busyState == null || busyState.Value == false)
                                        overTakenRules.Add(foundRule.Guid);
                                    else
                                        bExited = true;
                                    CLogger.Info("usrDev=" + _device + "-contactNber=" + _callerNber + " -  IF The line is not occupied : The script won't be executed - busyState=" + busyState.ToString());
                                    break;
                            }

                            // A forward number equal to the EndUser name with no media file means
                            // the call is hung up instead of diverted. Any other target is
                            // diverted to the rule's forward number as stored.
                            if (bExited)
                            {
                                if (foundRule.ForwardNumber.ToLower() == ETWSGlobalName.EndUser.ToString().ToLower() && string.IsNullOrWhiteSpace(foundRule.ForwardMediaFileGuid))
                                    TWS_ClearConnectionActive(_cnId, _device);
                                else
                                    TWS_DivertCall(_cnId, _device, foundRule.ForwardNumber);
                            }


                        }
                    }
                    #endregion
                    else
                        CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  FindTheRule: No Rule Found");
                } while (!bExited && (busyState != null && busyState.Value == false));
            }
            catch (Exception ex)
            {
                // Any exception in the script is written both to the event log and to the debug
                // log, and then the normal end markers are logged.
                ClTraceEvt.WriteEvt("usrDev=" + _device + "-contactNber=" + _callerNber + " -  device {3} - Exception : {0}\n{1}\n{2}", EventLogEntryType.Error, ex.Message, ex.Source, ex.StackTrace, _device);
                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  device {3} - Exception: {0}\n{1}\n{2}", ex.Message, ex.Source, ex.StackTrace, _device);
            }

            CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - " + ".......-------------------------------........");
            CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - " + ".......::::: TWS RulesServer END ::::::.......");
            CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - " + ".......-------------------------------........");
            CLogger.Debug("");
        }

        /// <summary>
        /// Scans the contacts of the queue's authorized users and stops at the first one whose
        /// connection presence is not busy. Example: three users where the second is not connected
        /// gives false. If the contact query returns no rows, busy stays false, so the result is
        /// false.
        /// </summary>
        private bool? TWS_GetBusyStateOfAllUsersAuthorizedForQueue(string device)
        {
            bool? b = null;
            try
            {
                if (_queueTWSObj != null)
                {
                    var userGuids = TWS_Context.CContext.Controllers.Authorizations.GetAuthorizedUsersGuidsBySomething(_queueTWSObj.Guid, EGuidType.User);

                    if (userGuids != null && userGuids.Length > 0)
                    {
                        b = false;
                        bool busy = false;
                        foreach (var c in TWS_Context.CContext.Database.Queryable<CContact>().Where(c2 => userGuids.Contains(c2.Guid)).ToList())
                        {
                            // A contact counts as busy only when its first Connection-type
                            // presence has the status text CONNECTED. A contact with no connection
                            // presence counts as not busy.
                            busy = c.Presences != null && c.Presences.Where(p => p.Type == EPresenceType.Connection).Any() ? c.Presences.Where(p => p.Type == EPresenceType.Connection).FirstOrDefault().StatusBusy == nameof(EConnectionState.CONNECTED) : false;
                            if (busy == false)
                                break;
                        }
                        b = busy;
                    }

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
            return b;
        }

        /// <summary>
        /// Plays the rule's media file on the call. Returns 1 after playback starts, or after
        /// playback ends and the call is cleared; returns -1 on an exception and -251 when the
        /// voicemail check fails. StartScript ignores the return value.
        /// </summary>
        private int PlayMessageAndTransferTo(CRule rule, bool clearConn)
        {
            CContact contact = null;
            string userGuid = string.Empty;
            try
            {
                // The voicemail check is skipped when the call will be cleared. It looks for the
                // current user among the customers authorized for the MAL application and loads
                // that user's contact.
                if (!clearConn && rule.ForwardToVoiceMail)
                {
                    List<String> contactGuids = new List<string>(TWS_Context.CContext.Controllers.Authorizations.GetAuthorizedUsersGuidsBySomething(CTwsApplicationsGuids.MAL, EGuidType.Customer));

                    if (contactGuids != null && contactGuids.Count > 0)
                    {
                        userGuid = contactGuids.Find(s => s == _userGuid);
                    }

                    if (userGuid != null && userGuid != string.Empty)
                        contact = TWS_Context.CContext.Database.Queryable<CContact>().Where(c => c.Guid == _userGuid).FirstOrDefault();

                    if (contact == null && string.IsNullOrEmpty(_FACILITYFORWARDTOMSG))
                    {
                        return -251;
                    }
                }

                string szMsg = string.Empty;
                string szToNbr = string.Empty;

                if (!string.IsNullOrEmpty(rule.ForwardMediaFileGuid))
                {
                    // If the stored path no longer exists, the media info is fetched again by
                    // guid. When that fetch returns nothing, the old record is kept.
                    if (rule.ForwardMediaFile != null && !File.Exists(rule.ForwardMediaFile.Path))
                    {
                        // On recupere la dernière version du fichier a priori
                        rule.ForwardMediaFile = (TWS_Context.CContext.Controllers.MediaFiles.GetMediaInfo(rule.ForwardMediaFileGuid))?.Result ?? rule.ForwardMediaFile;
                    }

                    if (rule.ForwardMediaFile != null)
                        szMsg = rule.ForwardMediaFile.Path;
                }

                // Convert media file to PCM wav
                if (szMsg.ToLower().EndsWith(".mp3"))
                {
                    string szWave = szMsg.Replace(".mp3", ".wav");
                    if (!File.Exists(szWave))
                        szMsg = TWS_Context.CContext.Controllers.MediaFiles.ConvertFile(szMsg, EMediaFileType.WaveFile);
                    else
                        szMsg = szWave;
                }

                // The resolved target is only logged here. The actual divert in StartScript uses
                // the rule's raw forward number.
                szToNbr = TWS_Context.CContext.Controllers.Rules.GetOfficialForwardNumber(_userGuid, rule.ForwardPersonGuid, rule.ForwardPerson, rule.ForwardNumber, rule.ForwardPhoneType, rule.ForwardToVoiceMail);

                // A Voicemail target is replaced by the user's current outgoing number.
                if (szToNbr == ETWSGlobalName.Voicemail.ToString())
                {
                    szToNbr = TWS_Context.CContext.Controllers.User.GetActualOutNumber(_userGuid);
                }

                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - (msg = {0}, transferTo = {1})", szMsg, szToNbr);

                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay: {0}", szMsg);
                // Loops the message unless the call will be cleared after one playback.
                int ret = TWS_StartPlay(_cnId, _device, szMsg, !clearConn);
                if (ret < 0)
                {
                    Thread.Sleep(1000);
                    CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay - return {0}", Enum.GetName(typeof(EError), ret));
                }

                // Only when clearing: waits for the message to finish in one-second slices, then
                // hangs up the call.
                if (clearConn)
                {
                    int duration = Convert.ToInt32(rule.ForwardMediaFile.Duration);//Duration is in ms
                    #region Play Message

                    // Integer division, with the count rounded up below. Example: duration 2500
                    // gives 3 slices of 1000, 1000 and 500 ms. Duration 0 gives no slices, so the
                    // call is cleared at once.
                    int nbSec = Convert.ToInt32(duration / 1000);
                    bool bendplay = false;
                    CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  waitEndPlay {0}", duration);
                    if (duration % 1000 != 0)
                        nbSec++;
                    int[] nb = new int[nbSec];
                    if (nbSec > 0)
                    {
                        for (int i = 0; i < nbSec - 1; i++)
                            nb[i] = 1000;
                        if (duration % 1000 != 0)
                            nb[nbSec - 1] = duration % 1000;
                        else if (duration != 0)
                            nb[nbSec - 1] = 1000;
                        else
                            nb[nbSec - 1] = 0;
                    }

                    for (int i = 0; nb != null && i < nb.Length; i++)
                    {
                        CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Waiting now {0}ms and continue", nb[i]);
                        Thread.Sleep(nb[i]);
                        EDeviceWorkType state = TWS_QueryPlayState(_device);
                        CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " -  TWS_QueryPlayState({0},{1}) state={2}", _device, _id, state);
                        // Playback counts as finished only when the whole duration has elapsed and
                        // the device reports normal work. If it never reports normal, the loop
                        // still ends after the last slice.
                        if (((i + 1) * 1000 >= duration && state == EDeviceWorkType.work_normal))
                        {
                            bendplay = true;
                        }
                        if (bendplay)
                        {
                            break;
                        }
                    }
                    #endregion
                    TWS_ClearConnectionActive(_cnId, _device);
                }

                return (1);
            }
            catch (Exception ex)
            {
                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - Exception: {0}\n{1}\n{2}", ex.Message, ex.Source, ex.StackTrace);
                return (-1);
            }
        }

        /// <summary>
        /// Busy-waits on _startDelete, then waits a further 10 seconds before deleting the
        /// temporary mp3, wav and spx recordings. The stored recording is left in place, and the
        /// paths must not be null for the comparisons to skip an unset file.
        /// </summary>
        private void DeleteTmpRecord()
        {
            try
            {
                do
                {
                    //waiting
                }
                while (!_startDelete);

                Thread.Sleep(10000);
                if (FileToRecMp3 != string.Empty && FileToRecMp3 != FileToRecStored)
                {
                    if (System.IO.File.Exists(FileToRecMp3))
                        System.IO.File.Delete(FileToRecMp3);
                }
                if (FileToRecWav != string.Empty && FileToRecWav != FileToRecStored)
                {
                    if (System.IO.File.Exists(FileToRecWav))
                        System.IO.File.Delete(FileToRecWav);
                }

                if (FileToRecSpx != string.Empty && FileToRecSpx != FileToRecStored)
                {
                    if (System.IO.File.Exists(FileToRecSpx))
                        System.IO.File.Delete(FileToRecSpx);
                }
            }
            catch (Exception ex)
            {
                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - Exception: {0}\n{1}\n{2}", EventLogEntryType.Error, ex.Message, ex.Source, ex.StackTrace);
            }
        }

        /// <summary>
        /// Follows the forward chain from the original device for at most _CIRCULARLEVEL hops and
        /// returns true if a hop leads back to it. Example with level 2: device 100 forwards to 200
        /// and 200 forwards to 100, so the second hop matches and the result is true. It uses
        /// _theDate, _domainGuid and _userNumType, which StartScript sets.
        /// </summary>
        public bool DectectCircularForward(string originalDev, string callingDev, string callingDev2)
        {
            string ownerGuid = null;
            string orignalDevice = originalDev;
            string callingDevice = callingDev;
            string callingDevice2 = callingDev2;
            string currentDevice = originalDev;
            CRule rule = null;
            for (int level = 0; level < _CIRCULARLEVEL; level++)
            {
                // The owner of the current number is a contact with that phone number in the
                // domain. Failing that, it is the queue whose device has that number.
                CContact[] contacts = TWS_Context.CContext.Controllers.Contacts.GetByPhoneNumber(currentDevice, _domainGuid);
                ownerGuid = null;
                if (contacts != null && contacts.Length > 0)
                    ownerGuid = contacts[0].Guid;
                if (string.IsNullOrWhiteSpace(ownerGuid))
                    ownerGuid = TWS_Context.CContext.Database.Queryable<CPhoneQueue>().Where(c => c.Device != null && c.Device.Number == currentDevice).FirstOrDefault()?.Guid ?? "";

                // A number with no owner ends the chain, so no loop is reported.
                if (string.IsNullOrWhiteSpace(ownerGuid))
                    break;

                // The caller and diverter stay the same at every hop, and no rules are excluded.
                // The first hop therefore re-finds the rule of the original device's owner.
                CResult<CRule> res = TWS_Context.CContext.Controllers.Rules.FindTheRuleForRULScript(ownerGuid, _theDate, callingDevice, callingDevice2, _userNumType);
                if (res != null && res.Ok)
                    rule = res.Result;
                else if (res != null)
                    CLogger.Warn("usrDev=" + _device + "-contactNber=" + _callerNber + " - No rule for this user cause " + res.ErrorMessage);

                // No rule, or a failed search, ends the chain without a loop.
                if (rule == null)//an error occured or no rules
                    break;

                string nextFwrd = TWS_Context.CContext.Controllers.Rules.GetOfficialForwardNumber(ownerGuid, rule.ForwardPersonGuid, rule.ForwardPerson, rule.ForwardNumber, rule.ForwardPhoneType, rule.ForwardToVoiceMail);

                // Only a return to the original device counts. A loop between two other devices is
                // not detected within the hop limit.
                if (nextFwrd == orignalDevice)
                    return true;
                else
                {
                    currentDevice = nextFwrd;
                    rule = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the queue device's signalling and media protocols into the user defaults. It
        /// needs the queue to have a device.
        /// </summary>
        private void InitContextByUser()
        {
            if (_queueTWSObj != null)
            {
                _userDefaultProtocole = _queueTWSObj.Device.Protocole;
                _userDefaultMediaProtocole = _queueTWSObj.Device.MediaProtocole;
            }
        }

        /// <summary>
        /// Normalizes a number through the domain's dialing plan, using the outgoing connection
        /// rules.
        /// </summary>
        private string NormalizeNumber(string szTo)
        {
            return TWS_Context.CContext.Controllers.DialingPlan.NormalizeNumber(_queueTWSObj.DomainGuid, szTo, EDialingPlanRuleType.eConnection, EDialingPlanRuleDirection.eOut, true);
        }
        #endregion

        #region TOOLKIT Methods Wrappers
        /// <summary>
        /// Sends a play request for the call on the device account. Nothing is sent for an empty
        /// file name. It always returns 0, and it does not catch exceptions, so they reach the
        /// caller.
        /// </summary>
        private int TWS_StartPlay(string szCall, string szDevice, string file, bool loop = true)
        {
            int iResult = 0;
            if (!string.IsNullOrEmpty(file))
            {
                PlayFileSendStart f = new PlayFileSendStart();

                f.AccountId = szDevice;
                f.cid = szCall;
                f.FileName = file;
                f.Loop = loop;
                CLogger.Debug(string.Format("send playfile device={0} id={1} file to play={2} loop={3}", szDevice, szCall, file, loop));
                PJSIPService.Instance.OnPlayFile(null, f);
            }

            CLogger.Debug("END STARTPLAY device=" + szDevice + " id=" + szCall);
            return iResult;
        }

        private int TWS_DivertCall(string szCall, string szDevice, string szTo)
        {
            int iResult = 0;
            try
            {
                DivertCall tws_dc = new DivertCall();

                tws_dc.AccountId = szDevice;
                tws_dc.Cid = szCall;
                tws_dc.szTo = szTo;

                // Waits half a second before the divert request is sent.
                Task.Delay(500).Wait();
                PJSIPService.Instance.DivertCallFromQueue(null, tws_dc);
                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - Toolkit->({0}, {1}, {2}) return {3}", szCall, szDevice, szTo, iResult);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                iResult = -1;
            }
            return iResult;
        }

        /// <summary>
        /// Requests that the call be cleared on the device account. Returns 0, or -1 when the
        /// request throws.
        /// </summary>
        private int TWS_ClearConnectionActive(string szCall, string szDevice)
        {
            int iResult = 0;
            try
            {
                ClearCall t = new ClearCall();

                t.AccountId = szDevice;
                t.Cid = szCall;
                PJSIPService.Instance.OnClearCall(null, t);
                CLogger.Debug("usrDev=" + _device + "-contactNber=" + _callerNber + " - Toolkit->({0}, {1}) return {2}",  szCall, szDevice, iResult);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                iResult = -1;
            }
            return iResult;
        }

        /// <summary>
        /// Returns the device's current call objects, or null if the query throws.
        /// </summary>
        private CGenericCCo[] TWS_QueryCCosByDevice(string szDevice)
        {
            CGenericCCo[] result = null;
            try
            {
                GetCCo t = new GetCCo();

                t.AccountId = szDevice;
                result = PJSIPService.Instance.OnQueryCCo(null, t);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
            return result;
        }
        /// <summary>
        /// Queries playback on the current connection. It falls back to work_normal when the query
        /// throws, so the playback wait then ends once the duration has elapsed.
        /// </summary>
        private EDeviceWorkType TWS_QueryPlayState(string szDevice)
        {
            EDeviceWorkType Worktype = EDeviceWorkType.work_normal;
            try
            {
                GetPlayState s = new GetPlayState();

                s.AccountId = szDevice;
                s.cid = _cnId;
                Worktype = PJSIPService.Instance.OnQueryPlayState(null, s);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
            return Worktype;
        }
        /// <summary>
        /// Ignores the requested state and returns 0.
        /// </summary>
        private int TWS_SetMessageLight(bool bState)
        {
            int iResult = 0;
            return iResult;
        }
        #endregion
    }
}
