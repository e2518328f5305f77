using System;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>State of a monitored device, for the administration (GetDevicesState).</summary>
    [Serializable]
    public class CDeviceInfos
    {
        public string Device;
        /// <summary>Address of the PBX link that monitors it.</summary>
        public string Provider;
        public string vmNumber;
        /// <summary>Its EServerError state's name.</summary>
        public string State;
        /// <summary>Its EServiceDeviceType name.</summary>
        public string Type;
        /// <summary>Number of its calls.</summary>
        public int Ccos;
    }
}
