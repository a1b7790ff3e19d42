/*
 * Turns events from the projector connection, the camera, the cancelable alignment thread,
 * aligners and test pattern displayers into plain text messages on four channels: errors,
 * alignment, camera and projector. Each Attach overload subscribes lambdas to one publisher, and
 * those lambdas call a private Fire method that raises the matching channel. Writers such as the
 * file and projector log writers subscribe to the channels, so a publisher never needs to know who
 * records its messages.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Alignment.DuoAlign.PointGrey;

namespace Alignment.DuoAlign
{
    internal class LogProvider : ILogProvider
    {
        /// <summary>
        /// Each channel starts with an empty handler, so raising it with no subscribers does not
        /// throw and needs no null check.
        /// </summary>
        public event EventHandler<EventArgs<string>> ErrorEvent = (s, e) => { };

        public event EventHandler<EventArgs<string>> AlignmentEvent = (s, e) => { };

        public event EventHandler<EventArgs<string>> CameraEvent = (s, e) => { };

        public event EventHandler<EventArgs<string>> ProjectorEvent = (s, e) => { };

        public void Attach(ProjectorsConnector<Socket> publisher)
        {
            publisher.ConnectedEvent += (s, e) => FireProjectorEvent("Connected to the projectors");
            publisher.DisconnectingEvent += (s, e) => FireProjectorEvent("Disconnecting from the projectors");
        }

        public void Attach(SingleCamera publisher)
        {
            publisher.InitializingEvent += (s, e) => FireCameraEvent("Starting the camera");
            publisher.RefreshingEvent += (s, e) => FireCameraEvent("Restarting the camera");
        }

        public void Attach(CancelableThread publisher)
        {
            publisher.CancelingEvent += (s, e) => FireAlignmentEvent("Canceling");
            publisher.CanceledEvent += (s, e) => FireAlignmentEvent("Canceled");
        }

        public void Attach<T>(ManyProjectorAligner<T> publisher)
        {
            publisher.StartedEvent += (s, e) => FireAlignmentEvent("Alignment has started");
            publisher.TargetSetEvent += (s, e) => FireAlignmentEvent("Target set");
            publisher.UnfixedProjectorAlignedEvent += (s, e) => FireAlignmentEvent("Unfixed projector " + e.Arg + " aligned to the target");
            publisher.AllProjectorsAlignedSuccessfullyEvent += (s, e) => FireAlignmentEvent("All projectors aligned successfully");
            // Aligner errors skip the Fire helpers and go straight to the error channel, with this
            // provider as sender and the aligner's own text as the message.
            publisher.ErrorEvent += (s, e) => this.ErrorEvent(this, new EventArgs<string>(e.Arg));
        }

        /// <summary>
        /// The projector label is captured by the handlers, so each displayer's messages name the
        /// projector it was attached with; attaching one displayer twice produces each message
        /// twice.
        /// </summary>
        public void Attach(string projector, TestPatternDisplayer publisher)
        {
            publisher.DisplayEvent += (s, e) => OnTestPatternDisplayEvent(e.Arg, projector);
            publisher.OffEvent += (s, e) => OnTestPatternOffEvent(projector);
        }

        private void OnTestPatternDisplayEvent(TestPatternIdentifier testPatternIdentifier, string projectorString)
        {
            FireProjectorEvent("Displaying the " + testPatternIdentifier.ToString() + " pattern on the " + projectorString);
        }

        private void OnTestPatternOffEvent(string projectorString)
        {
            FireProjectorEvent("Turning off the test pattern on the " + projectorString);
        }

        private void FireAlignmentEvent(string message)
        {
            this.AlignmentEvent(this, new EventArgs<string>(message));
        }

        private void FireCameraEvent(string message)
        {
            this.CameraEvent(this, new EventArgs<string>(message));
        }

        private void FireProjectorEvent(string message)
        {
            this.ProjectorEvent(this, new EventArgs<string>(message));
        }
    }
}
