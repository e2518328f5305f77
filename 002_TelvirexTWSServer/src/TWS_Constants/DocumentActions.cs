namespace TWS_Constants
{
    /// <summary>Action of a document (CDocument.ActionType): a call-log document is a call, the EActionType.Phone the call log writes.</summary>
    public enum DocumentActions
    {
        Call = (int)EActionType.Phone,
    }
}
