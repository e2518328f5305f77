namespace TWS_Constants
{
    /// <summary>Kinds of action a document or a notification is about (CDocument.ActionType, an int that the cleaning code
    /// also compares with plain numbers); the call log code compares it with (int)Phone, so Phone is 0.</summary>
    public static class EActionType
    {
        public const int Phone = 0;
        /// <summary>The call log of a call ringing at a phone queue (a phone call's document).</summary>
        public const int UCDKINTERNALNUMBER_INSERT = Phone;
    }
}
