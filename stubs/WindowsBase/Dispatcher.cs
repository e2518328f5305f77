// Stand-in for WindowsBase's System.Windows.Threading.Dispatcher (WPF), whose Mono build lacks what the PJSIP service calls
// (BeginInvoke(Delegate, params object[]), DispatcherSynchronizationContext, awaiting a DispatcherOperation): a queue of
// work items owned by one thread; Run() makes that thread carry them out one after the other, in the order they were queued.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher t_current;

        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();

        private Dispatcher()
        {
        }

        /// <summary>The dispatcher of the calling thread, made on first use.</summary>
        public static Dispatcher CurrentDispatcher => t_current ?? (t_current = new Dispatcher());

        /// <summary>Runs the calling thread's queue: it carries out each queued delegate in turn and never returns.</summary>
        public static void Run()
        {
            foreach (var workItem in CurrentDispatcher.m_queue.GetConsumingEnumerable())
            {
                workItem();
            }
        }

        /// <summary>Queues the delegate to run on the dispatcher's thread with the given arguments; returns at once.</summary>
        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
        {
            var operation = new DispatcherOperation();
            m_queue.Add(() =>
            {
                try
                {
                    operation.Complete(method.DynamicInvoke(args), null);
                }
                catch (TargetInvocationException ex)
                {
                    Trace.WriteLine("Dispatcher stand-in: a queued delegate failed: " + ex.InnerException);
                    operation.Complete(null, ex.InnerException);
                }
            });
            return operation;
        }
    }
}
