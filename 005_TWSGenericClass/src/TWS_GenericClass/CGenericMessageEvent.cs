namespace Telvirex.TWS.GenericClass
{
    /// <summary>A message for the user's client plugin to act on: its type and name say what to do (e.g. send the text as an HTTP
    /// request to the user's phone), the text is the request.</summary>
    public class CGenericMessageEvent
    {
        public string m_type;
        public string m_name;
        public string m_text;

        /// <summary>What the message is for the client (its type, e.g. "PictureChanged", "IPAddress", "PlugIn", "SyncMyUI").</summary>
        public string Class => m_type;
        public string Message => m_text;

        public CGenericMessageEvent()
        {
        }

        public CGenericMessageEvent(string type, string name, string text)
        {
            m_type = type;
            m_name = name;
            m_text = text;
        }
    }
}
