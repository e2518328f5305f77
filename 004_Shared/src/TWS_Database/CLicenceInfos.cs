using System;

namespace TWS_Database
{
    /// <summary>The licences of one product: available (from the licence file), used and free (sent over Remoting).</summary>
    [Serializable]
    public class CLicenceInfos
    {
        public string Application { get; set; }
        public string ApplicationName { get; set; }
        public int AvailableLicences { get; set; }
        public int UsedLicences { get; set; }
        public int FreeLicenced { get; set; }
    }
}
