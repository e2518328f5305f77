namespace TWS_Interfaces
{
    /// <summary>The security controller's remoting contract (CSecurityController).</summary>
    public interface ISecurityController
    {
    }
}
