using Newtonsoft.Json;
using Telvirex.TWS.GenericClass;

namespace TWS_Models
{
    /// <summary>A message of the server for the client (GENERICEVENT_SERVER): a server event, or a message that is not an event.</summary>
    public class CServerEvent
    {
        public CServerEvent(string message, string eventType)
        {
            Message = message;
            EventType = eventType;
        }

        public CServerEvent(CGenericServerEvent serverEvent, string userGuid, string objectName, string eventType) : this(serverEvent?.message, eventType)
        {
            UserGuid = userGuid;
            ObjectName = objectName;
        }

        public string Message { get; }
        public string EventType { get; }
        public string UserGuid { get; }
        public string ObjectName { get; }
    }

    /// <summary>A contact's picture changed (MessageEvent "PictureChanged"): the message is the picture's URI.</summary>
    public class CPictureChanged
    {
        public CPictureChanged(CGenericMessageEvent messageEvent)
        {
            Uri = messageEvent.Message;
        }

        public string Uri { get; set; }
    }

    /// <summary>A client asks the user's other clients to refresh a part of their UI (MessageEvent "SyncMyUI", the message in JSON).</summary>
    public class CSyncMyUIMessage
    {
        /// <summary>The AppId of the client that sent it.</summary>
        public string ID { get; set; }
        public string MessageType { get; set; }
    }
}
