namespace TWS_Constants
{
    /// <summary>Type of a document kept in CDocument.ActionType: a chat note.</summary>
    public enum EDocumentType
    {
        Note = 4,
    }
}
