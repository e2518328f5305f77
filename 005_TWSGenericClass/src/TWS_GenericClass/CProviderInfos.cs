namespace Telvirex.TWS.GenericClass
{
    /// <summary>The state of a monitor's PBX link as the administration shows it: where the PBX is, how many devices the link
    /// monitors of how many it may, and whether it is connected.</summary>
    public class CProviderInfos
    {
        public string Domain { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Guid { get; set; }
        public int Current { get; set; }
        public int Count { get; set; }
        public bool Connected { get; set; }
    }
}
