/*
 * An exception type that carries only a message, derived from ApplicationException.
 */
using System;

namespace Nordelin.Controls
{
	class ThreadInterruptedException : ApplicationException
	{
		public ThreadInterruptedException(String problem) : base(problem) { }		
	}
}
