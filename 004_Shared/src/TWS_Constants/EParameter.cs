namespace TWS_Constants
{
    /// <summary>Parameter keys read through CParametersController.GetValue(EParameter …); the key is the member's name.</summary>
    public enum EParameter
    {
        Chat_Cleaning_Time,
        Chat_Cleaning_NbDaysKeep,
        Chat_Cleaning_NbToKeep,
    }
}
