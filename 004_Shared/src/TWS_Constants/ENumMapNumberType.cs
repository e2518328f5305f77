namespace TWS_Constants
{
    /// <summary>Whether a number is internal or external to the domain's dialing plan; UCDKINTERNALNUMBER_NOMAP when not mapped (any).</summary>
    public enum ENumMapNumberType
    {
        UCDKINTERNALNUMBER_NOMAP = 0,
        Internal,
        External,
    }
}
