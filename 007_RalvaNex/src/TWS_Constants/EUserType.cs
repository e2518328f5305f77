namespace TWS_Constants
{
    /// <summary>Kind of owner of a rules set (CRules): a user, or a SIP peer whose rules the server reads for the SIP side.</summary>
    public enum EUserType
    {
        USER,
        SIP,
    }
}
