using Telvirex.TWS.GenericClass;

namespace TWS_Models.Interfaces
{
    /// <summary>The client's softphone, registered in SimpleIoc: it acts on the server's messages for its plugin (MessageEvent "PlugIn").</summary>
    public interface ISoftphone
    {
        void OnToolkitMessageEvent(CGenericMessageEvent messageEvent);
    }
}
