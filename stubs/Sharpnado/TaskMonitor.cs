// Stand-in for Sharpnado.Tasks (Sharpnado.TaskMonitor), which no registry serves for this target: TaskMonitor.Create starts the
// task at once (as Sharpnado's hot monitors do) and keeps it; a fault is written to the console instead of being lost.
using System;
using System.Threading.Tasks;

namespace Sharpnado.Tasks
{
    public class TaskMonitor
    {
        public Task Task { get; private set; }

        public static TaskMonitor Create(Func<Task> taskSource)
        {
            var monitor = new TaskMonitor { Task = taskSource() };
            monitor.Task.ContinueWith(t => Console.Error.WriteLine("TaskMonitor: " + t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            return monitor;
        }
    }
}
