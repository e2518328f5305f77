namespace TWS_Constants
{
    /// <summary>EProtocol under the spelling CCheck_Services uses (its members are EProtocol's).</summary>
    public static class EProtocole
    {
        public const EProtocol PJSIP = EProtocol.PJSIP;
    }
}
