/*
 * Builds a serializable snapshot of one device's part in a media session or conference, either
 * from a CGenericCCo or from an existing CGenericMediaDeviceEvent. Both constructors copy the
 * CCO's own state and the state of its first connection, then copy the session and conference
 * identifiers the caller passes. The CCO path wraps the CCO in a new generic device event and also
 * takes the first user's display name as contact. The event path sets isInConference from the
 * conference event kind when there is one, and otherwise from the caller's flag.
 */
using System;
using System.Runtime.Serialization;
using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>
    /// Contain informations with the event on Media Sessions or Conferences
    /// </summary>
    [DataContract]
    [KnownType(typeof(CGenericMediaDeviceEvent))]
    [Serializable]
    public class CGenericMediaConferenceEvent
    {
        /// <summary>
        /// Holds the device event this snapshot was built from, or null when the CCO constructor
        /// received no CCO or the default constructor was used.
        /// </summary>
        private CGenericMediaDeviceEvent _mediaDeviceEvent;
        private TWS_Constants.ECCoState _deviceState;
        private TWS_Constants.EConnectionState _connectionState;
        private bool _isTheActiveTalker;
        /// <summary>
        /// Unlike the other properties, contact carries no DataMember attribute, so a
        /// DataContractSerializer leaves it out of this contract.
        /// </summary>
        private string _contact;
        private string _mediaSessionId;
        private string _conferenceId;
        private bool _isInConference;

        ///<summary>
        ///CGenericMediaDeviceEvent on the MediaSession
        ///</summary>
        [DataMember]
        public CGenericMediaDeviceEvent mediaDeviceEvent
        {
            get { return _mediaDeviceEvent; }
            set { _mediaDeviceEvent = value; }
        }

        ///<summary>
        ///State of the CCO
        ///</summary>
        [DataMember]
        public TWS_Constants.ECCoState deviceState
        {
            get { return _deviceState; }
            set { _deviceState = value; }
        }

        ///<summary>
        ///State of the Connection
        ///</summary>
        [DataMember]
        public TWS_Constants.EConnectionState connectionState
        {
            get { return _connectionState; }
            set { _connectionState = value; }
        }

        ///<summary>
        ///Define is the active talker is the CCO
        ///</summary>
        [DataMember]
        public bool isTheActiveTalker
        {
            get { return _isTheActiveTalker; }
            set { _isTheActiveTalker = value; }
        }

        ///<summary>
        ///Contact of CCO2 if there is not conference
        ///</summary>
        public string contact
        {
            get { return _contact; }
            set { _contact = value; }
        }

        /// <summary>
        /// Identifier of the media session in WAMS
        /// </summary>
        [DataMember]
        public string mediaSessionId
        {
            get { return _mediaSessionId; }
            set { _mediaSessionId = value; }
        }

        /// <summary>
        /// Identifier of the Conference in WAMS
        /// </summary>
        [DataMember]
        public string conferenceId
        {
            get { return _conferenceId; }
            set { _conferenceId = value; }
        }

        /// <summary>
        /// Contains the in Conference information
        /// </summary>
        [DataMember]
        public bool isInConference
        {
            get { return _isInConference; }
            set { _isInConference = value; }
        }

        /// <summary>
        /// Gives every member a defined starting value: both states Unknown, both flags false,
        /// empty strings for the text members and no device event.
        /// </summary>
        public CGenericMediaConferenceEvent()
        {
            mediaDeviceEvent = null;
            deviceState = TWS_Constants.ECCoState.Unknown;
            connectionState = TWS_Constants.EConnectionState.Unknown;
            isTheActiveTalker = false;
            isInConference = false;
            contact = String.Empty;
            mediaSessionId = String.Empty;
            conferenceId = "";
        }

        public CGenericMediaConferenceEvent(CGenericCCo cco, string pmediaSessionId, string pconferenceId, bool pisInConference)
        {
            if (cco != null)
            {
                // The wrapping event is built with the GenericEvent type, and its constructor
                // copies the same CCO state and first-connection state again.
                mediaDeviceEvent = new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.GenericEvent, cco);

                //Fill deviceState
                if (mediaDeviceEvent._cco != null)
                {
                    CGenericCCo lCco = mediaDeviceEvent._cco;
                    deviceState = lCco.m_ccoState;

                    // Only the first connection is read, and a null array, an empty array or a
                    // null first slot all skip it. In those cases connectionState keeps its field
                    // default rather than Unknown.
                    if (lCco.m_Connections != null && lCco.m_Connections.Length > 0 && lCco.m_Connections[0] != null)
                    {
                        connectionState = lCco.m_Connections[0].m_currentState;

                        // Contact is set only when the first connection has a non-null first user.
                        // Otherwise it stays null, because this constructor never gives it an
                        // empty-string default.
                        if (lCco.m_Connections[0].m_Users != null && lCco.m_Connections[0].m_Users.Length > 0 && lCco.m_Connections[0].m_Users[0] != null)
                            contact = lCco.m_Connections[0].m_Users[0].m_UserDisplay;
                    }
                }
                else
                {
                    deviceState = TWS_Constants.ECCoState.Idle;
                    connectionState = TWS_Constants.EConnectionState.Unknown;
                }

                if ((mediaDeviceEvent._eventType == EGenericMediaDeviceEventType.Conference) && (mediaDeviceEvent._confEvent == EGenericConferenceEvent.TalkingStart))
                    isTheActiveTalker = true;
                else
                    isTheActiveTalker = false;
            }
            else
            {
                // With a null CCO no device event is created, so mediaDeviceEvent stays null and
                // both states are Unknown.
                deviceState = TWS_Constants.ECCoState.Unknown;
                connectionState = TWS_Constants.EConnectionState.Unknown;
                isTheActiveTalker = false;
            }

            // The identifiers and the conference flag are copied whether or not a CCO was given.
            conferenceId = pconferenceId;
            mediaSessionId = pmediaSessionId;
            isInConference = pisInConference;
        }

        public CGenericMediaConferenceEvent(CGenericMediaDeviceEvent pmediaDeviceEvent, string pmediaSessionId, string pconferenceId, bool pisInConference)
        {
            // Stores the caller's event object itself, so later changes made through either
            // reference are seen by both.
            mediaDeviceEvent = pmediaDeviceEvent;

            //set DeviceState and connectionState according to mediadeviceEvent
            if (mediaDeviceEvent != null && mediaDeviceEvent._cco != null)
            {
                CGenericCCo lCco = mediaDeviceEvent._cco;
                deviceState = lCco.m_ccoState;
                // Unlike the CCO constructor, this path never fills contact, so contact stays
                // null.
                if (lCco.m_Connections != null && lCco.m_Connections.Length > 0 && lCco.m_Connections[0] != null)
                {
                    connectionState = lCco.m_Connections[0].m_currentState;
                }
            }
            else
            {
                deviceState = TWS_Constants.ECCoState.Unknown;
                connectionState = TWS_Constants.EConnectionState.Unknown;
            }

            // For a Conference event the caller's pisInConference is ignored. TalkingStart sets
            // isTheActiveTalker and leaves isInConference false, ShowedUp sets isInConference
            // true, and any other conference event sets it false. For example, a TalkingStart
            // event gives isTheActiveTalker true and isInConference false.
            if (mediaDeviceEvent != null && mediaDeviceEvent._eventType == EGenericMediaDeviceEventType.Conference)
            {
                if (mediaDeviceEvent._confEvent == EGenericConferenceEvent.TalkingStart)
                {
                    isTheActiveTalker = true;
                }
                else if (mediaDeviceEvent._confEvent == EGenericConferenceEvent.ShowedUp)
                {
                    isInConference = true;
                }
                else
                {
                    isInConference = false;
                }
            }
            else
            {
                // For a null or non-conference event the caller decides isInConference, and
                // isTheActiveTalker stays false.
                isInConference = pisInConference;
            }

            conferenceId = pconferenceId;
            mediaSessionId = pmediaSessionId;
        }


    }
}
