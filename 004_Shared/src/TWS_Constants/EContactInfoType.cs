namespace TWS_Constants
{
    /// <summary>Type of a contact's phone or other contact info (CContactInfo.Type).</summary>
    public enum EContactInfoType
    {
        EContactInfoType_Work = 0,
    }
}
