/*
 * Root of the YaRpc exceptions, with constructors for a plain message or a format string with
 * arguments, each with or without an inner exception.
 */
using System;
using System.Globalization;


namespace YaRpc.Core
{
	public class YaRpcException: Exception
	{
		public YaRpcException(string message): base(message)
		{
		}


		/// <summary>
		/// Formats with the invariant culture, so messages read the same on every machine; e.g.
		/// ("length ({0})", -5) gives "length (-5)".
		/// </summary>
		public YaRpcException(string message, params object[] args): base(String.Format(CultureInfo.InvariantCulture, message, args))
		{
		}


		public YaRpcException(Exception innerException, string message): base(message, innerException)
		{
		}


		public YaRpcException(Exception innerException, string message, params object[] args): base(String.Format(CultureInfo.InvariantCulture, message, args), innerException)
		{
		}


		public YaRpcException(string message, Exception innerException): base(message, innerException)
		{
		}
	}
}
