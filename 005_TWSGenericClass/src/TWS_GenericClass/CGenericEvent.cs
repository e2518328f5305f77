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
    }
}
