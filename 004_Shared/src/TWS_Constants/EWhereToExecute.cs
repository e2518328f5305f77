namespace TWS_Constants
{
    /// <summary>Where a context's work is done (IToolkitWebSvc.InitContext); None: in this server.</summary>
    public enum EWhereToExecute
    {
        None,
    }
}
