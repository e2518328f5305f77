// Stand-in for WindowsBase's System.Windows.Threading.DispatcherSynchronizationContext (WPF): the synchronization context of
// a dispatcher's thread, so that the code after an await inside a queued delegate goes back onto that dispatcher's queue.
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher m_dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            m_dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            m_dispatcher.BeginInvoke(d, state);
        }
    }
}
