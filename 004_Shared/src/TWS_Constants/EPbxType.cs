namespace TWS_Constants
{
    /// <summary>Type of the PBX behind a PBX link.</summary>
    public enum EPbxType
    {
        SIP,
        /// <summary>The type taken when a device's PBX link is unknown.</summary>
        DTI,
        PbxLcs,
        PbxAlcatelTsapiLcs,
        PbxInteractiveLcs,
        PbxPhilSipInteractive,
        PbxSocket_v3,
        PbxAesOn30,
    }
}
