/*
 * Runs a work delegate on a new thread, with a lock-guarded state of Idle, Running or Closing.
 * Start stores the cancel and done actions and launches the thread. Cancel raises CancelingEvent
 * and calls the stored cancel action, so it needs Start to have run first. When work ends,
 * normally or by OperationCanceledException, the thread runs any pending close callback or returns
 * to Idle, then calls the done action and raises DoneEvent.
 */
using System;
using System.Threading;

namespace Alignment.DuoAlign
{
	public class CancelableThread
	{
		public event EventHandler StartingEvent = delegate {};

		public event EventHandler CancelingEvent = delegate {};
		public event EventHandler CanceledEvent = delegate {};

		public event EventHandler DoneEvent = delegate {};

		public void CloseAsync(Action callback)
		{
			if (null == callback) {
				throw new ArgumentNullException("callback");
			}
			// When idle, the callback runs at once on the caller's thread. Otherwise it runs on
			// the worker thread after work ends and before the done action.
			lock (stateMutex) {
				if (State.Idle == state) {
					callback();
				} else {
					state = State.Closing;
					closedCallback = callback;
					Cancel();
				}
			}
		}

		public void Start(Action work, Action onCancel, Action onDone)
		{
			lock (stateMutex) {
				state = State.Running;
			}
			StartingEvent(this, new EventArgs());
			onCancelAction = onCancel;
			onDoneAction = onDone;
			ThreadStart run = () => {
				try {
					work();
				} catch (OperationCanceledException) {
					CanceledEvent(this, new EventArgs());
				} finally {
					lock (stateMutex) {
						if (State.Closing == state) {
							closedCallback();
						} else {
							state = State.Idle;
						}
					}
					onDoneAction();
					DoneEvent(this, new EventArgs());
				}
			};
			new Thread(run).Start();
		}

		public void Cancel()
		{
			CancelingEvent(this, new EventArgs());
			onCancelAction();
		}

		private State state;
		private Action onCancelAction;
		private Action onDoneAction;
		private Action closedCallback;

		private enum State
		{
			Idle,
			Running,
			Closing
		}

		private object stateMutex = new object();
	}
}
