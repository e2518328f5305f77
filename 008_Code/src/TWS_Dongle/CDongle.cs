namespace TWS_Dongle
{
    /// <summary>The licence protection.</summary>
    public class CDongle
    {
        /// <summary>The protection in force: none, or a software code (a serial from the machine or the licence file).</summary>
        public enum DgType
        {
            DgTypeNoDongle,
            DgTypeSWCode,
        }
    }
}
