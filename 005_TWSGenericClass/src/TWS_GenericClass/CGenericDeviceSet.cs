using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A set of devices a user can work with (e.g. one number per agent, or two), from which the client picks the active one.</summary>
    public class CGenericDeviceSet
    {
        public string m_id;
        public string m_name;
        public EPbxType m_pbxType;
        public EProtocol m_protocolType;
        public string m_device;
        public bool m_active;
        public string m_description;

        public CGenericDeviceSet()
        {
        }

        public CGenericDeviceSet(string id, string name, EPbxType pbxType, EProtocol protocolType, string device, bool active, string description)
        {
            m_id = id;
            m_name = name;
            m_pbxType = pbxType;
            m_protocolType = protocolType;
            m_device = device;
            m_active = active;
            m_description = description;
        }
    }
}
