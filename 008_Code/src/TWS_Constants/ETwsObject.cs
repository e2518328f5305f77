namespace TWS_Constants
{
    /// <summary>Kind of a TWS object, as stored in CAuthorization.GuidWhatType.</summary>
    public enum ETwsObject
    {
        eApplication = (int)EGuidType.Application,
    }
}
