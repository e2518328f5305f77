namespace TWS_Constants
{
    /// <summary>A command sent to the server from an extension or a user console (TWS_Command.m_Cmd); no command is named in the code yet.</summary>
    public enum TWS_ServerCommand
    {
    }
}
