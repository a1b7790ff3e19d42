/*
 * Runs one projector alignment from the console and returns an exit code. A Formation is
 * initialized with its log events routed to standard error and standard output, then connected,
 * used to capture dots and align projectors, and finally disconnected and closed. The exit code is
 * 0 on success, 1 if any error event was logged, and 2 if an exception reached the onError
 * handler.
 */
using System;
using System.Threading;

namespace Alignment.DuoAlign.Command
{
    static class Program
    {
        public static int Main()
        {
            int result = -1;

            // Passed to Formation.HandleExceptions below, so an escaping exception prints its
            // message and sets the exit code to 2.
            Action<string> onError = delegate(string message)
            {
                Console.Error.WriteLine(message);
                result = 2;
            };

            Formation.HandleExceptions(
                onError,
                delegate
                {
                    result = RunWithExceptions();
                });

            return result;
        }

        static int RunWithExceptions()
        {
            int result = 0;

            Formation formation = new Formation();
            try
            {
                formation.LogProvider.ErrorEvent += delegate(object s, EventArgs<string> e)
                {
                    Console.Error.WriteLine(e.Arg);
                };
                formation.LogProvider.AlignmentEvent += delegate(object s, EventArgs<string> e)
                {
                    Console.Out.WriteLine(e.Arg);
                };
                formation.LogProvider.CameraEvent += delegate(object s, EventArgs<string> e)
                {
                    Console.Out.WriteLine(e.Arg);
                };
                formation.LogProvider.ProjectorEvent += delegate(object s, EventArgs<string> e)
                {
                    Console.Out.WriteLine(e.Arg);
                };
                formation.LogProvider.ErrorEvent += delegate(object s, EventArgs<string> e)
                {
                    result = 1;
                };

                formation.Initialize();
            }
            catch
            {
                // Disposes here only when setup fails, because after setup the outer finally takes
                // over; rethrowing lets HandleExceptions report the exception.
                formation.Dispose();
                throw;
            }

            try
            {
                formation.ConnectWithPreconfiguredIPAddresses();
                try
                {
                    using (DotCapturer capturer = formation.CreateDotCapturer())
                    {
                        // Align receives Thread.Sleep as its wait callback and capturer.Capture as
                        // its capture function.
                        formation.CreateCenterManyProjectorAligner().Align(Thread.Sleep, capturer.Capture);
                        return result;
                    }
                }
                finally
                {
                    // Disconnect runs even if capture or alignment throws, and before the
                    // formation is closed.
                    formation.ProjectorsConnector.Disconnect();
                }
            }
            finally
            {
                // Dispose is passed to CloseAsync rather than called directly.
                formation.CloseAsync(formation.Dispose);
            }
        }
    }
}
