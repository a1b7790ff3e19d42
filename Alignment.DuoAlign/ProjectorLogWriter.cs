/*
 * Mirrors error and alignment messages from a log provider onto one projector over its socket,
 * both as user messages and as log entries. The constructor asks the projector for its details
 * once and sets two support flags from the reply. Each message is then sent only where its flag
 * and the matching setting, read at send time, both allow. Close unsubscribes the handlers;
 * messages on the camera and projector channels are never sent.
 */
using System;
using System.Globalization;

namespace Alignment.DuoAlign
{
    internal class ProjectorLogWriter
    {
        private const int seriesTwoProjector = 46;
        private const int seriesThreeProjector = 60;

        private const string Prefix = "DuoAlign: ";
        private Func<bool> loadTpcMessagingIsEnabled;
        private Func<bool> loadProjectorLoggingIsEnabled;
        private ILogProvider logProvider;
        private ISocket socket;

        private bool isTpcSupported;
        private bool isLogSupported;

        public ProjectorLogWriter(Func<bool> loadTpcMessagingIsEnabled, Func<bool> loadProjectorLoggingIsEnabled, ILogProvider logProvider, ISocket socket)
        {
            this.loadTpcMessagingIsEnabled = loadTpcMessagingIsEnabled;
            this.loadProjectorLoggingIsEnabled = loadProjectorLoggingIsEnabled;
            this.logProvider = logProvider;
            this.socket = socket;

            // The reply is split on spaces and needs at least three tokens. The text after '!' in
            // the first token and the next two tokens are parsed as integers. Any parse, index or
            // overflow error is swallowed, which leaves both flags false so nothing is sent.
            var projectorInformation = socket.SendReceive("(PNG?)").Split(' ');
            if (projectorInformation.Length > 2)
            {
                try
                {
                    var projectorInformationParts = projectorInformation[0].Split('!');
                    projectorInformation[0] = projectorInformationParts[1];
                    var projector = int.Parse(projectorInformation[0], CultureInfo.InvariantCulture);
                    var metaOs = int.Parse(projectorInformation[1], CultureInfo.InvariantCulture);
                    var metaOsSubObj = int.Parse(projectorInformation[2], CultureInfo.InvariantCulture);

                    if (projector == seriesThreeProjector)
                    {
                        this.isLogSupported = true;
                        this.isTpcSupported = true;
                    }

                    // Example: 4 and 1 in the second and third tokens enable TPC messages only; 4
                    // and 2, or any value from 5 up in the second token, also enable log entries.
                    // Lower values leave both flags false.
                    if (projector == seriesTwoProjector)
                    {
                        if (metaOs >= 5 || (metaOs >= 4 && metaOsSubObj >= 1))
                        {
                            this.isTpcSupported = true;
                            if (metaOs >= 5 || (metaOsSubObj >= 2))
                            {
                                this.isLogSupported = true;
                            }
                        }
                    }
                }
                catch (FormatException) { }
                catch (IndexOutOfRangeException) { }
                catch (OverflowException) { }
            }

            this.logProvider.ErrorEvent += this.OnErrorEvent;
            this.logProvider.AlignmentEvent += this.OnAlignmentEvent;
        }

        public void Close()
        {
            this.logProvider.ErrorEvent -= this.OnErrorEvent;
            this.logProvider.AlignmentEvent -= this.OnAlignmentEvent;
        }

        private void OnErrorEvent(object s, EventArgs<string> e)
        {
            try
            {
                this.WriteToTpc(Prefix + e.Arg);
                // Errors are logged with the LOGE sub-command and alignment messages with LOGN,
                // both carrying the same prefix.
                this.WriteToLog("LOGE", Prefix + e.Arg);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A socket exception generally means that DuoAlign is not connected to a projector, but we want to continue aligning the projectors anyway, so we will not re-throw this exception.
            }
        }

        private void OnAlignmentEvent(object s, EventArgs<string> e)
        {
            // As with errors, a projector that cannot be reached must not stop alignment.
            try
            {
                this.WriteToTpc(Prefix + e.Arg);
                this.WriteToLog("LOGN", Prefix + e.Arg);
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
        }

        private void WriteToTpc(string message)
        {
            if (this.isTpcSupported && this.loadTpcMessagingIsEnabled())
            {
                // Double quotes in the message become single quotes so they cannot close the
                // quoted argument early; for example, He said "go" is sent as He said 'go'.
                this.socket.Send("(MSG+USER \"" + message.Replace("\"", "'") + "\")");
            }
        }

        private void WriteToLog(string subCommand, string message)
        {
            if (this.isLogSupported && this.loadProjectorLoggingIsEnabled())
            {
                this.socket.Send("(MSG+" + subCommand + " \"" + message.Replace("\"", "'") + "\")");
            }
        }
    }
}
