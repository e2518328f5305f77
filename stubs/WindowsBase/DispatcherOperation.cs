// Stand-in for WindowsBase's System.Windows.Threading.DispatcherOperation (WPF): a delegate queued on a Dispatcher;
// awaiting it waits until the dispatcher's thread has run the delegate.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace System.Windows.Threading
{
    public sealed class DispatcherOperation
    {
        private readonly TaskCompletionSource<object> m_done = new TaskCompletionSource<object>();

        internal DispatcherOperation()
        {
        }

        public TaskAwaiter GetAwaiter()
        {
            return ((Task)m_done.Task).GetAwaiter();
        }

        internal void Complete(object result, Exception exception)
        {
            if (exception == null)
            {
                m_done.TrySetResult(result);
            }
            else
            {
                m_done.TrySetException(exception);
            }
        }
    }
}
