namespace Telvirex.TWS.GenericClass
{
    /// <summary>A part's domain monitor (CMonitor): a generic monitor whose own members (e.g. GetMyProvider) serve IGenericMonitor.</summary>
    public interface IMonitor : IGenericMonitor
    {
    }
}
