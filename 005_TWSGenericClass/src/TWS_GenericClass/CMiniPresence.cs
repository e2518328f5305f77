using System;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A user's presence as the toolkit gives it (IToolkitWebSvc.TWS_GetUserPresence): connected or not, and how.</summary>
    [Serializable]
    public class CMiniPresence
    {
        public string userGuid;
        public bool connected;
        /// <summary>The EPresenceType name of the presence that makes the user connected; null when not connected.</summary>
        public string presence;
    }
}
