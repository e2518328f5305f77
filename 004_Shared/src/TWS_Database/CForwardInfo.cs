namespace TWS_Database
{
    /// <summary>A device's forwardings: immediate, no answer and busy, each for all, internal and external calls
    /// (Count: the number of forwardings the PBX listed).</summary>
    public class CForwardInfo
    {
        public int Count { get; set; }
        public string Imm { get; set; }
        public string ImmInt { get; set; }
        public string ImmExt { get; set; }
        public string NoAns { get; set; }
        public string NoAnsInt { get; set; }
        public string NoAnsExt { get; set; }
        public string Busy { get; set; }
        public string BusyInt { get; set; }
        public string BusyExt { get; set; }
        /// <summary>The personal number the PBX rings besides the device (MITEL MCD).</summary>
        public string PersonnalNumber { get; set; }
    }
}
