using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>The PBX link's state as the CTI part's links, monitors and devices read and set it (EProviderStatus is the CTI part's).</summary>
    public partial class CGenericProvider
    {
        public EProviderStatus m_Status { get; set; }
    }

    public partial interface IGenericProvider
    {
        EProviderStatus m_Status { get; set; }
    }
}
