/*
 * YaRpc exception for a closed transport, optionally wrapping the exception behind it.
 */
using System;


namespace YaRpc.Core
{
	public class YaRpcTransportClosedException: YaRpcException
	{
		public YaRpcTransportClosedException(string message): base(message)
		{
		}


		public YaRpcTransportClosedException(Exception innerException, string message): base(innerException, message)
		{
		}
	}
}
