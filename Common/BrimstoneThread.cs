/*
 * Creates named, unstarted background threads with a 100000-byte maximum stack, the given priority
 * and the creating thread's cultures, and logs each one at trace level. Both factories build the
 * Thread and then pass it through SetUpThread, so every thread gets the same setup. The caller
 * still has to call Start.
 */
using System.Threading;
using Common.Logging;

namespace Common
{
    public static class BrimstoneThread
    {
        public delegate void StartingFunction();

        public static Thread CreateThread(string name, StartingFunction startingFunction)
        {
            return CreateThread(name, startingFunction, ThreadPriority.Normal);
        }

        public static Thread CreateThread(string name, StartingFunction startingFunction, ThreadPriority priority)
        {
            // Wrapping the delegate in ThreadStart lets callers pass the parameterless
            // StartingFunction type.
            Thread thread = new Thread(new ThreadStart(startingFunction), 100000);
            SetUpThread(thread, name, priority);
            return thread;
        }

        public static Thread CreateThreadWithThreadStart(string name, ParameterizedThreadStart threadStart, ThreadPriority priority)
        {
            Thread thread = new Thread(threadStart, 100000);
            SetUpThread(thread, name, priority);
            return thread;
        }

        private static void SetUpThread(Thread thread, string name, ThreadPriority priority)
        {
            thread.Name = name;
            thread.Priority = priority;
            thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            // Background threads do not keep the process alive once all foreground threads have
            // ended.
            thread.IsBackground = true;
            EngineeringLog.LogEvent(LogManager.Severity.Trace, "Creating Thread: " + thread.Name + " Culture is: " + thread.CurrentUICulture.ToString());
        }
    }
}
