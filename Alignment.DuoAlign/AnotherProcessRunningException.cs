/*
 * Exception reporting that another DuoAlign process is running. Both constructors use the same
 * fixed message, and one also wraps a cause.
 */
using System;

namespace Alignment.DuoAlign
{
	[Serializable]
	public sealed class AnotherProcessRunningException :
		Exception
	{
		public AnotherProcessRunningException() :
			base(message)
		{ }

		public AnotherProcessRunningException(Exception innerException) :
			base(message, innerException)
		{ }

		private const string message = "Another DuoAlign process is currently running.  Ensure an alignment is not running via automation commands, close the GUI if it is running, wait for the command to finish if it is running, then try again.";
	}
}
