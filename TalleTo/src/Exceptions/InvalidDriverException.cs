/*
 * A serializable exception that holds an optional message and inner exception, each constructor
 * passing its arguments unchanged to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace TalleTo.Exceptions
{
	[Serializable]
	public class InvalidDriverException : Exception
	{
		public InvalidDriverException()
		{
		}

		public InvalidDriverException(string message) : base(message)
		{
		}

		/// <summary>
		/// Rebuilds the exception from serialized data through the base constructor.
		/// </summary>
		protected InvalidDriverException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public InvalidDriverException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
