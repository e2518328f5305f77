namespace Telvirex.TWS.GenericClass
{
    /// <summary>The state of a monitored device as the administration shows it: its PBX link's address, its voice mail number,
    /// its monitoring state and type, and how many calls it has.</summary>
    public class CDeviceInfos
    {
        public string Device { get; set; }
        public string Provider { get; set; }
        public string vmNumber { get; set; }
        public string State { get; set; }
        public string Type { get; set; }
        public int Ccos { get; set; }
    }
}
