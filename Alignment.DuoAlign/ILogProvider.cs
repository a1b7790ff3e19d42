/*
 * Declares four string events that sort log messages into error, alignment, camera and projector
 * channels.
 */
using System;

namespace Alignment.DuoAlign
{
    public interface ILogProvider
    {
        event EventHandler<EventArgs<string>> ErrorEvent;
        event EventHandler<EventArgs<string>> AlignmentEvent;
        event EventHandler<EventArgs<string>> CameraEvent;
        event EventHandler<EventArgs<string>> ProjectorEvent;
    }
}
