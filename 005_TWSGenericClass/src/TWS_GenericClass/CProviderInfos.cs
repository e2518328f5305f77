using System;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>State of a PBX link of a monitor, for the administration (GetProvidersState).</summary>
    [Serializable]
    public class CProviderInfos
    {
        public string Domain;
        public string Host;
        public int Port;
        /// <summary>The PBX link's id.</summary>
        public string Guid;
        /// <summary>Devices monitored through the link now.</summary>
        public int Current;
        /// <summary>Devices the link may monitor at most.</summary>
        public int Count;
        public bool Connected;
    }
}
