namespace TWS_Database
{
    /// <summary>A user as the CTI links read it (CUserController.GetProfile): the user's contact, with its devices.</summary>
    public class CUserProfile
    {
        public CContact User { get; set; }
    }
}
