using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TWS_Constants;
using TWS_Context;
using TWS_Database;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A connection of a call on a user's device: its parties, state and times, and the call log document it is saved in.
    /// The core slice: the class's data, constructors and the helpers its other slices (save, updateQueueSpeakerInfo, saveToExternalDB) call.</summary>
    public partial class CGenericConnection : INotifyPropertyChanged
    {
        public string m_domainGuid;
        public string m_domainName;
        public string m_userGuid;
        /// <summary>The phone queue the call came through; equal to m_userGuid for the queue's own connection.</summary>
        public string m_queueGuid;
        public string m_deviceNumber;
        public string m_connectionId;
        public string m_ccoId;
        /// <summary>The action a client set to run on the call (SetNextActionCall).</summary>
        public string m_NextActionCall = string.Empty;
        /// <summary>The call log document's guid (CDocument).</summary>
        public string m_callLogId;
        public string connectionRoot;
        /// <summary>The connection of the consultation call made from this one (a transfer in progress).</summary>
        public string connectionChild;
        /// <summary>The call's id at the PBX (CSTA).</summary>
        public string m_cstaId;
        /// <summary>The id that links the call's connections across devices (the PBX's correlator data), and the PBX's time stamp of
        /// the call's last event (file time, UTC).</summary>
        public string m_correlatorId;
        public string m_eventTimeStamp;
        public EConnectionDirection m_connectionDirection;
        public EConnectionState m_currentState;
        public EConnectionState m_currentSubState;
        /// <summary>The state the connection's last event was sent with.</summary>
        public EConnectionState m_lastState;
        public EStateReason m_currentReason;
        public EEventReason m_eventReason;
        /// <summary>Start of the call, start of the talk (answer), end.</summary>
        public DateTime m_timeStart;
        public DateTime m_timeStart1;
        public DateTime m_timeEnd;
        /// <summary>The other parties; m_Users[0] is the one the call is with.</summary>
        public CGenericUser[] m_Users;
        public List<CSpeaker> m_speakers;
        public CDocument m_doc;
        public bool m_IsSaved;
        /// <summary>The user a queued call was sent to.</summary>
        public CGenericUser genericForwardedUser;
        /// <summary>The party that last redirected the call to this device (SIP Diversion / Referred-By).</summary>
        public CGenericUser genericLastRedirectedUser;
        /// <summary>What the user can do on the connection now (answer, release, hold ...).</summary>
        public CCallAction m_callAction;
        public CGenericUser[] p_genericSpeakers;
        public CGenericUser[] p_genericQueueSpeakers;
        public CGenericUser p_genericLastRedirectedSpeaker;
        public CGenericUser p_genericForwardedSpeaker;
        public CGenericUser p_genericCalledSpeaker;
        public CGenericUser p_genericAlertingSpeakerCallLog;
        public CGenericUser p_genericCallingSpeakerCallLog;
        public CGenericUser p_genericCalledSpeakerCallLog;
        public CGenericUser p_genericAnsweringSpeakerCallLog;
        public CGenericUser p_genericForwardedSpeakerCallLog;
        public CGenericUser p_genericLastRedirectedSpeakerCallLog;

        public event PropertyChangedEventHandler PropertyChanged;

        public CGenericConnection()
        {
            m_Users = new CGenericUser[0];
            m_doc = new CDocument();
        }

        public CGenericConnection(string domainGuid, string userGuid, string connectionId) : this()
        {
            m_domainGuid = domainGuid;
            m_userGuid = userGuid;
            m_connectionId = connectionId;
            m_timeStart = m_timeStart1 = m_timeEnd = DateTime.Now;
        }

        /// <summary>The speaker of the call log for a party: its contact card, its number, calling or called as the connection's direction says.</summary>
        public static CSpeaker getSpeakerFromContact(CGenericUser user, CGenericConnection connection)
        {
            if (user == null) return null;
            return new CSpeaker
            {
                PersonGuid = user.PersonGuid,
                Firstname = user.Firstname,
                Lastname = user.Lastname,
                Company = user.Company,
                Phone = user.m_publicUserNumber,
                Type = user.Phones?.FirstOrDefault(p => p.RawValue == user.m_publicUserNumber)?.Type ?? EContactInfoType.EContactInfoType_Work,
                Cause = connection.m_connectionDirection == EConnectionDirection.Incoming ? ESpeakerCause.Calling : ESpeakerCause.Called,
            };
        }

        /// <summary>The party back from a logged call's speakers: the calling or called one, else the first.</summary>
        public static CGenericUser getSpeakerFromContact(List<CSpeaker> speakers, CGenericConnection connection)
        {
            CSpeaker speaker = speakers?.FirstOrDefault(s => s.Cause == ESpeakerCause.Calling || s.Cause == ESpeakerCause.Called) ?? speakers?.FirstOrDefault();
            if (speaker == null) return null;
            return new CGenericUser
            {
                PersonGuid = speaker.PersonGuid,
                Firstname = speaker.Firstname,
                Lastname = speaker.Lastname,
                Company = speaker.Company,
                m_publicUserNumber = speaker.Phone,
                m_rawUserNumber = speaker.Phone,
            };
        }

        public static int convertInSecond(TimeSpan time)
        {
            return (int)time.TotalSeconds;
        }

        /// <summary>True when the number is one of the domain's media devices (voice mail, announcements: parameter SYS_MEDIA_DEVICES, numbers separated by ';' or ',').</summary>
        public static bool IsDeviceNumberInMediaDevicesList(string domainGuid, string number)
        {
            string devices = CContext.Controllers.Parameters.GetValue("SYS_MEDIA_DEVICES", string.Empty, domainGuid);
            return !string.IsNullOrEmpty(number) && devices.Split(';', ',').Any(d => d.Trim() == number);
        }

        /// <summary>The name shown for a party: first and last name, else the company, else the PBX's name, else the number.</summary>
        public static string getUserInfoName(CGenericUser user)
        {
            string name = ((user.Firstname ?? "") + " " + (user.Lastname ?? "")).Trim();
            if (name.Length == 0) name = user.Company;
            if (string.IsNullOrWhiteSpace(name)) name = user.m_PbxName;
            if (string.IsNullOrWhiteSpace(name)) name = user.m_publicUserNumber;
            return name;
        }

        /// <summary>Saves the connection's call log, sending no mail.</summary>
        public static void save(CGenericConnection connection)
        {
            save(connection, false);
        }

        /// <summary>Stores, in the saved call log of a queued call that ended, the speakers known now (the one who took the call).</summary>
        public static void SaveInterceptCallQueue(CGenericConnection connection)
        {
            string guid = connection.m_doc?.Guid ?? connection.m_callLogId;
            CDocument doc = CContext.Database.Queryable<CDocument>().FirstOrDefault(d => d.Guid == guid);
            if (doc?.Call == null) return;
            doc.Call.Speakers = connection.m_speakers;
            doc.Call.TimeEnd = connection.m_timeEnd;
            CContext.Database.Save(doc);
        }

        public static string ToUpperCaseFirst(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>The time cut down to a whole multiple of the span (e.g. to the second).</summary>
        public DateTime Truncate(DateTime time, TimeSpan span)
        {
            if (span == TimeSpan.Zero) return time;
            return time.AddTicks(-(time.Ticks % span.Ticks));
        }

        public CGenericUser getGenericSpeaker(int index)
        {
            return p_genericSpeakers != null && index >= 0 && index < p_genericSpeakers.Length ? p_genericSpeakers[index] : null;
        }

        #region parties

        /// <summary>Puts the party of that number at the index of the connection's speakers; returns it (a CGenericUser).</summary>
        public object setSpeaker(int index, string domainGuid, EConnectionDirection direction, string number)
        {
            var user = new CGenericUser(domainGuid, direction, number);
            CGenericUser[] speakers = p_genericSpeakers ?? new CGenericUser[0];
            if (speakers.Length <= index)
            {
                Array.Resize(ref speakers, index + 1);
            }

            speakers[index] = user;
            p_genericSpeakers = speakers;
            return user;
        }

        /// <summary>Removes the speaker at the index and the ones after it.</summary>
        public void setSpeakerNull(int index)
        {
            if (p_genericSpeakers != null && p_genericSpeakers.Length > index)
            {
                CGenericUser[] speakers = p_genericSpeakers;
                Array.Resize(ref speakers, index);
                p_genericSpeakers = speakers;
            }
        }

        public CGenericUser getSpeaker(int index)
        {
            return getGenericSpeaker(index);
        }

        public int getSpeakersLength()
        {
            return p_genericSpeakers?.Count(s => s != null) ?? 0;
        }

        /// <summary>Removes the speaker of that number.</summary>
        public void removeSpeaker(string number)
        {
            if (p_genericSpeakers != null)
            {
                p_genericSpeakers = p_genericSpeakers.Where(s => s != null && s.m_rawUserNumber != number && s.m_publicUserNumber != number).ToArray();
            }
        }

        /// <summary>The connection's parties (m_Users) become its speakers.</summary>
        public void updateGenericUser()
        {
            m_Users = (p_genericSpeakers ?? new CGenericUser[0]).Where(s => s != null).ToArray();
        }

        /// <summary>Records the times of the state just set: the answer (m_timeStart1) on the first Connected, the end (m_timeEnd) on Terminated.</summary>
        public void setCurrentState()
        {
            if (m_currentState == EConnectionState.Connected && m_timeStart1 <= m_timeStart)
            {
                m_timeStart1 = DateTime.Now;
            }
            else if (m_currentState == EConnectionState.Terminated)
            {
                m_timeEnd = DateTime.Now;
            }
        }

        public void setLastRedirectedSpeaker(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericLastRedirectedSpeaker = genericLastRedirectedUser = new CGenericUser(domainGuid, direction, number);
        }

        public void setForwardedSpeaker(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericForwardedSpeaker = new CGenericUser(domainGuid, direction, number);
        }

        public void setCalledSpeaker(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericCalledSpeaker = new CGenericUser(domainGuid, direction, number);
        }

        /// <summary>The devices of the call log (alerting, calling, called, answering, last redirecting); none for an empty number.</summary>
        public void setAltertingSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericAlertingSpeakerCallLog = callLogSpeaker(domainGuid, direction, number);
        }

        public void setCallingSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericCallingSpeakerCallLog = callLogSpeaker(domainGuid, direction, number);
        }

        public void setCalledSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericCalledSpeakerCallLog = callLogSpeaker(domainGuid, direction, number);
        }

        public void setAnsweringSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericAnsweringSpeakerCallLog = callLogSpeaker(domainGuid, direction, number);
        }

        public void setLastRedirectedSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number)
        {
            p_genericLastRedirectedSpeakerCallLog = callLogSpeaker(domainGuid, direction, number);
        }

        private static CGenericUser callLogSpeaker(string domainGuid, EConnectionDirection direction, string number)
        {
            return string.IsNullOrEmpty(number) ? null : new CGenericUser(domainGuid, direction, number);
        }

        #endregion

        /// <summary>Tells the connection's listeners that its open call log changed.</summary>
        public void updateRealTime()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(m_doc)));
        }

        /// <summary>Tells the connection's listeners that its call log is closed and saved.</summary>
        public void sendNotif()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(m_IsSaved)));
        }
    }
}
