using System;
using System.Runtime.Serialization;
using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>
    /// Contain informations with the event on Driver (Lines, Terminal, Device) defined in TWS_Constants
    /// </summary>
	[DataContract]
    [Serializable]
    public class CGenericMediaDeviceEvent
    {
        /// <summary>
        /// Each constructor fills only the fields of its own event kind, so check _eventType before
        /// reading a field. The rest keep zero, null or the enum default. DataContractSerializer
        /// runs no constructor, so after deserialization a member absent from the data is null, not
        /// empty.
        /// </summary>
        private bool success;
        private TWS_Constants.EGenericMediaDeviceEventType eventType;
        private TWS_Constants.ECCoState deviceState;
        private TWS_Constants.EConnectionState connectionState;
        private CGenericCCo cco;
        private TWS_Constants.EGenericVoiceEvent voiceEvent;
        private string fileName;
        private int recordDuration;
        private string dtmfEvent;
        private TWS_Constants.EGenericConferenceEvent confEvent;
        private bool isConferencePrivate;
        private string conferenceId;
        private string device;
        private int numberOfFreeChannels;
        private int numberOfReservedChannels;
        private int numberOfAllChannels;

        /// <summary>
        /// If the event hasn't failed.
        /// </summary>
        [DataMember]               
        public bool _success
        {
            get { return success; }
            set { success = value; }
        }

        /// <summary>
        /// Type of the event.
        /// </summary>
        [DataMember]
        public TWS_Constants.EGenericMediaDeviceEventType _eventType
        {
            get { return eventType; }
            set { eventType = value; }
        }

        /// <summary>
        /// State of the device associated with the event.
        /// </summary>
        [DataMember]        
        public TWS_Constants.ECCoState _deviceState
        {
            get { return deviceState; }
            set { deviceState = value; }
        }

        /// <summary>
        /// State of the connection associated with the event.
        /// </summary>
        [DataMember]
        public TWS_Constants.EConnectionState _connectionState
        {
            get { return connectionState; }
            set { connectionState = value; }
        }	

        /// <summary>
        /// Represents all informations contain in CGenericCCo.
        /// </summary>
        [DataMember]
        public CGenericCCo _cco
        {
            get { return cco; }
            set { cco = value; }
        }                       
                
        /// <summary>
        /// Type of the event associated with the Voice File.
        /// </summary>
        [DataMember]        
        public TWS_Constants.EGenericVoiceEvent _voiceEvent
        {
            get { return voiceEvent; }
            set { voiceEvent = value; }
        }                

        /// <summary>
        /// Represents the fileName of the file (only messages recording actually).
        /// </summary>
        [DataMember]        
        public string _fileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Represents the recorded duration for the message recording.
        /// </summary>
        [DataMember]        
        public int _recordDuration
        {
            get { return recordDuration; }
            set { recordDuration = value; }
        }                

        /// <summary>
        /// Represents the DTMF event.
        /// </summary>
        [DataMember]        
        public string _dtmfEvent
        {
            get { return dtmfEvent; }
            set { dtmfEvent = value; }
        }        

        /// <summary>
        /// Type of the event associated with the conference.
        /// </summary>
        [DataMember]
        public TWS_Constants.EGenericConferenceEvent _confEvent
        {
            get { return confEvent; }
            set { confEvent = value; }
        }        
        
        /// <summary>
        /// indicate if the conference is private
        /// </summary>
        [DataMember]        
        public bool _isConferencePrivate
        {
            get { return isConferencePrivate; }
            set { isConferencePrivate = value; }
        }

        /// <summary>
        /// Represents the beep type on CCO
        /// </summary>
        [DataMember]
        public string _device
        {
            get { return device; }
            set { device = value; }
        }

        /// <summary>
        /// Represents the id of the conference.
        /// </summary>
        [DataMember]
        public string _conferenceId
        {
            get { return conferenceId; }
            set { conferenceId = value; }
        }

        /// <summary>
        /// Represents the Number of channel free on the Message Driver.
        /// </summary>
        [DataMember]
        public int _numberOfFreeChannels
        {
            get { return numberOfFreeChannels; } 
            set { numberOfFreeChannels = value; }
        }

        /// <summary>
        /// Represents the Number of channel reserved on the Message Driver.
        /// </summary>
        [DataMember]
        public int _numberOfReservedChannels
        {
            get { return numberOfReservedChannels; }
            set { numberOfReservedChannels = value; }
        }

        /// <summary>
        /// Represents the Number of channel on the Message Driver.
        /// </summary>
        [DataMember]
        public int _numberOfAllChannels
        {
            get { return numberOfAllChannels; } 
            set { numberOfAllChannels = value; }
        }

        /// <summary>
        /// Constructor for Dtmf Event.
        /// Create a new instance of <c>CGenericMediaDeviceEvent</c> with _result, _eventType and _dtmfEvent fill, attributes are set to null for nullable fields.
        /// </summary>
        public CGenericMediaDeviceEvent(bool psuccess, TWS_Constants.EGenericMediaDeviceEventType peventType, string pdtmfEvent)
        {
            // pdtmfEvent is kept only when peventType is DTMF. For any other type _dtmfEvent stays
            // empty, whatever was passed.
            dtmfEvent = String.Empty;
            device = String.Empty;
            _numberOfFreeChannels = 0;
            _success = psuccess;
            _eventType = peventType;

            if(_eventType == EGenericMediaDeviceEventType.DTMF)
                _dtmfEvent = pdtmfEvent;
        }        

        /// <summary>
        /// _deviceState comes from pcco, and _connectionState comes from its first connection only.
        /// If pcco has no first connection, _connectionState keeps the enum default rather than
        /// Unknown. A null pcco gives Unknown for both states.
        /// </summary>
        public CGenericMediaDeviceEvent(bool psuccess, TWS_Constants.EGenericMediaDeviceEventType peventType, CGenericCCo pcco)
        {
            dtmfEvent = String.Empty;
            device = String.Empty;
            _numberOfFreeChannels = 0;
            _success = psuccess;
            _eventType = peventType;
            _cco = pcco;

            if (_cco != null)
            {
                CGenericCCo lCco = _cco;
                _deviceState = lCco.m_ccoState;
                if( lCco.m_Connections != null && lCco.m_Connections.Length > 0 && lCco.m_Connections[0] != null )
                    _connectionState = lCco.m_Connections[0].m_currentState;
            }
            else
            {
                _deviceState = TWS_Constants.ECCoState.Unknown;
                _connectionState = TWS_Constants.EConnectionState.Unknown;  
            }              
        }        

        /// <summary>
        /// Constructor for Voice Event.
        /// Create a new instance of <c>CGenericMediaDeviceEvent</c> with _result, _eventType, _voiceEvent and _fileName fill.
        /// </summary>
        public CGenericMediaDeviceEvent(TWS_Constants.EGenericVoiceEvent pvoiceEvent, string pfileName = "")
        {
            // A voice event always reports success. pfileName defaults to an empty string, not
            // null.
            dtmfEvent = String.Empty;
            device = String.Empty;
            _numberOfFreeChannels = 0;
            _success = true;
            _eventType = TWS_Constants.EGenericMediaDeviceEventType.Voice;
            _voiceEvent = pvoiceEvent;
            _fileName = pfileName;
        }

        /// <summary>
        /// Constructor for UpdateInfos Event from a Message Driver
        /// </summary>
        public CGenericMediaDeviceEvent(int numberOfChannelReserved, int numberOfFreeChannels, int numberOfAllChannel)
        {
            // The parameters come in the order reserved, free, all, which is not the order of the
            // fields. Positional callers must follow the signature. For example, (2, 5, 10) means
            // 2 reserved, 5 free and 10 in all.
            dtmfEvent = String.Empty;
            device = String.Empty;
            _numberOfFreeChannels = numberOfFreeChannels;
            _numberOfReservedChannels = numberOfChannelReserved;
            _numberOfAllChannels = numberOfAllChannel;
            _success = true;
            _eventType = TWS_Constants.EGenericMediaDeviceEventType.UpdateInfos;
        }

        /// <summary>
        /// Constructor for Conference Event.
        /// Create a new instance of <c>CGenericMediaDeviceEvent</c> with _result, _eventType set to CONFERENCE_EVENT, _isPrivate, _confEvent and _conferenceId fill by the value passed on parameters.
        /// </summary>
        public CGenericMediaDeviceEvent(TWS_Constants.EGenericConferenceEvent pconfEvent, string conferenceId, bool isConferenceIdPrivate = false)
        {
            // Always reports success. _conferenceId is stored as passed, including null.
            dtmfEvent = String.Empty;
            device = String.Empty;
            _numberOfFreeChannels = 0;
            _success = true;
            _eventType = TWS_Constants.EGenericMediaDeviceEventType.Conference;
            _confEvent = pconfEvent;
            _conferenceId = conferenceId;
            _isConferencePrivate = isConferenceIdPrivate;
        }

        /// <summary>
        /// Default Constructor need by XML Serialization.
        /// </summary>
        public CGenericMediaDeviceEvent()
        {
            // Unlike the other constructors, this one sets _success to false with Unknown type and
            // voice event. An event that is never filled in therefore reads as failed.
            dtmfEvent = String.Empty;
            device = String.Empty;
            _numberOfFreeChannels = 0;
            _success = false;
            _eventType = TWS_Constants.EGenericMediaDeviceEventType.Unknown;
            _voiceEvent = TWS_Constants.EGenericVoiceEvent.Unknown;
        }
    }
}
