namespace Telvirex.TWS.GenericClass
{
    /// <summary>A part's device type (Device): a generic device whose own members (e.g. its virtual SIP phone) serve IGenericDevice.</summary>
    public interface IDevice : IGenericDevice
    {
    }
}
