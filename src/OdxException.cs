/*
 * Exception thrown by the mapping code, optionally wrapping an inner exception.
 */
using System;


namespace ODX.Core
{
	public class OdxException : Exception
	{
		public OdxException(string message, Exception innerException)
			: base(message, innerException)
		{

		}

		public OdxException(string message)
			: this(message, null)
		{

		}
	}
}
