using System;

namespace TWS_Context
{
    /// <summary>Progress of an indexation, in percent.</summary>
    public class IndexationEventArgs : EventArgs
    {
        public int Percentage { get; set; }
    }
}
