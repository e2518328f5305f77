using System.Runtime.Serialization;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>An event sent to the clients: its type, the user and object it is about, and its content by kind
    /// (the same kinds as the toolkit's CTLK events).</summary>
    [DataContract(Namespace = "http://Telvirex.TWS.GenericEvent/2009/10")]
    public class CGenericEvent
    {
        [DataMember] public string eventType;
        [DataMember] public string userGuid;
        [DataMember] public string objectGuid;
        [DataMember] public string objectName;
        [DataMember] public CGenericCCo[] genericCallEvent;
        [DataMember] public CGenericConnectionSupervision genericCallSupervisionEvent;
        [DataMember] public CGenericPresence[] genericPresenceEvent;
        [DataMember] public CGenericDTMFEvent genericDTMFEvent;
        /// <summary>The calls of a phone queue (eventType "CallQueueEvent").</summary>
        [DataMember] public CGenericQueuedCCo[] genericCallQueueEvent;
        [DataMember] public CGenericSoundEvent genericSoundEvent;
        /// <summary>A device's or the server's state (eventType "ServerEvent").</summary>
        [DataMember] public CGenericServerEvent genericServerEvent;
        /// <summary>The text of a text event (e.g. voicemailUpdated).</summary>
        [DataMember] public string genericTextEvent;
        [DataMember] public System.DateTime creationDate = System.DateTime.UtcNow;
        /// <summary>A rule activated or deactivated (eventType "RuleActivationEvent").</summary>
        [DataMember] public TWS_Database.CRule genericRuleEvent;
        /// <summary>A notification for the user (eventType "NotificationEvent").</summary>
        [DataMember] public TWS_Database.CNotification genericNotificationEvent;
        /// <summary>A message for the user's client (eventType "MessageEvent").</summary>
        [DataMember] public CGenericMessageEvent genericMessageEvent;

        public CGenericEvent()
        {
        }

        /// <summary>A text event about a user's device (objectGuid, objectName: the device's id and number).</summary>
        public CGenericEvent(TWS_Constants.EEventType eventType, string userGuid, string objectGuid, string objectName, string text)
        {
            this.eventType = eventType.ToString();
            this.userGuid = userGuid;
            this.objectGuid = objectGuid;
            this.objectName = objectName;
            genericTextEvent = text;
        }

        /// <summary>A phone queue's event (CallQueueEvent) about its calls.</summary>
        public CGenericEvent(string userGuid, string objectGuid, string objectName, CGenericQueuedCCo[] queuedCCos)
        {
            eventType = "CallQueueEvent";
            this.userGuid = userGuid;
            this.objectGuid = objectGuid;
            this.objectName = objectName;
            genericCallQueueEvent = queuedCCos;
        }
    }

    /// <summary>A device's or the server's state (ServerEvent), with its text for the clients.</summary>
    public class CGenericServerEvent
    {
        public string message;

        public static implicit operator CGenericServerEvent(TWS_Constants.EServerError serverError) => new CGenericServerEvent { message = serverError.ToString() };
    }
}
