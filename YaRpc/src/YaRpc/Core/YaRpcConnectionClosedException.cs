/*
 * YaRpc exception for a closed connection; it carries only a message.
 */
using System;


namespace YaRpc.Core
{
	public class YaRpcConnectionClosedException: YaRpcException
	{
		public YaRpcConnectionClosedException(string message): base(message)
		{
		}
	}
}
