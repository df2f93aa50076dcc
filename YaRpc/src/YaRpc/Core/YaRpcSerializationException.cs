/*
 * YaRpc exception for data that cannot be serialized or deserialized; its params form formats the
 * message with the invariant culture.
 */
using System;


namespace YaRpc.Core
{
	public class YaRpcSerializationException: YaRpcException
	{
		public YaRpcSerializationException(string message): base(message)
		{
		}


		public YaRpcSerializationException(string message, params object[] args): base(message, args)
		{
		}
	}
}
