namespace TWS_Constants
{
    /// <summary>Outcome of a web client's request to the monitor, returned as the EError of the same meaning.</summary>
    public enum ETWSTransactionStatus
    {
        TransactionStatus_Ok = (int)EError.None,
        TransactionStatus_InternalError = (int)EError.INTERNAL_ERROR,
        TransactionStatus_NotImplemented = (int)EError.NOT_IMPLEMENTED,
    }
}
