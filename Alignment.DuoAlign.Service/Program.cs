using System;
using System.Threading;
using Common.Logging;
using EvroVik;

namespace Alignment.DuoAlign.Service
{
    static class Program
    {
        /// <summary>
        /// Keeps the engineering log, answers DUO commands on the configured port until Ctrl+C,
        /// then stops any alignment and the server. Exit code 1 means the port could not be opened.
        /// </summary>
        static int Main()
        {
            LogManager.Instance.AddLogWriter(new EngineeringLogFileWriter());

            SerialServer server = new SerialServer();
            if (!server.StartListening())
            {
                LogManager.Instance.Shutdown();
                return 1;
            }

            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();

            DUOHandler.Close();
            server.Shutdown();
            LogManager.Instance.Shutdown();
            return 0;
        }
    }
}
