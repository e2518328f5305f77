namespace TWS_Database
{
    /// <summary>The account of a contact that is a user (CContact.UserInfos).</summary>
    public class CUserInfos
    {
        public string Username { get; set; }
        /// <summary>A disabled user's devices are not monitored.</summary>
        public bool Enabled { get; set; }
    }
}
