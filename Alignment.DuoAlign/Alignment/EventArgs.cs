/*
 * Generic System.EventArgs carriers for one or two values, set in the constructor and read-only to
 * handlers.
 */
using System;

namespace Alignment
{
	public sealed class EventArgs<T> :
		System.EventArgs
	{
		public EventArgs(T arg)
		{
			Arg = arg;
		}

		public T Arg { get; private set; }
	}

	public sealed class EventArgs<T0, T1> :
		System.EventArgs
	{
		public EventArgs(T0 arg0, T1 arg1)
		{
			Arg0 = arg0;
			Arg1 = arg1;
		}

		public T0 Arg0 { get; private set; }
		public T1 Arg1 { get; private set; }
	}
}
