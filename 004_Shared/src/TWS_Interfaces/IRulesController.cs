namespace TWS_Interfaces
{
    /// <summary>The rules controller's remoting contract (RalvaNex.CRulesController).</summary>
    public interface IRulesController
    {
    }
}
