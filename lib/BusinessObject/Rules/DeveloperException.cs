using System;

namespace cyviRix.Framework.Exceptions
{
	/// <summary>An error for the developer; the message "Do not log." says it is already logged.</summary>
	public class DeveloperException : Exception
	{
		public DeveloperException(string message, Exception inner) : base(message, inner) { }
	}
}
