namespace TWS_Database
{
    /// <summary>A user's account (CContact.UserInfos): its login name and whether it is enabled (a user is, unless disabled).</summary>
    public class CUserInfos
    {
        public string Username { get; set; }
        public bool Enabled { get; set; } = true;
    }
}
