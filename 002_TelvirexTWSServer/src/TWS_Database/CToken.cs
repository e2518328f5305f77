using System;

namespace TWS_Database
{
    /// <summary>An access token: delivered at DeliveryTime, then assigned to the user who logs in with it.</summary>
    public class CToken
    {
        public string Guid { get; set; }
        public string UserGuid { get; set; }
        public DateTime DeliveryTime { get; set; }
    }
}
