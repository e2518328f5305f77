namespace TWS_Constants
{
    /// <summary>Which forwards a PBX sets by itself; the others (voicemail, the script's conditional forwards) are played by the rules server.</summary>
    public static class ERuleForwardPBXLimit
    {
        public static bool IsForwardAbleOnPBX(EForwardType forwardType, EPbxType pbxType)
        {
            return forwardType == EForwardType.TYPE_UNCONDITIONAL || forwardType == EForwardType.TYPE_IFBUSY || forwardType == EForwardType.TYPE_IFNOANSWER;
        }
    }
}
