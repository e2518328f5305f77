using System.Collections.Generic;

namespace TWS_Database
{
    /// <summary>How a domain's CSTA links of one phase read the PBX's values (CDomain.ProviderCSTA1_Monitor).</summary>
    public class CProviderMonitor
    {
        public CValueProfile m_Profile { get; set; } = new CValueProfile();
    }

    /// <summary>The PBX's own values that stand for standard ones (e.g. a PBX's forwarding type numbers); a value not in the map is standard.</summary>
    public class CValueProfile
    {
        public Dictionary<long, long> Values { get; set; } = new Dictionary<long, long>();

        public long ApplyValue(long value)
        {
            long standard;
            return Values.TryGetValue(value, out standard) ? standard : value;
        }
    }
}
