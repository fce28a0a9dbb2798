/*
 * Lets a caller leave a task unawaited while still reading its exception on failure: a finished
 * task is checked at once, and a running one through a continuation.
 */
using System;
using System.Threading.Tasks;

namespace AIStudio.ToolWindows
{
    public static class TaskExtensions
    {
        public static void FireAndForget(this Task task)
        {
            if (task.IsCompleted)
            {
                if (task.IsFaulted)
                {
                    task.Exception.Flatten();
                }
            }
            else
            {
                // OnlyOnFaulted means the continuation runs only when the task fails.
                task.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        t.Exception.Flatten();
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
}
