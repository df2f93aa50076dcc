/*
 * Remote-call exception with a fixed message, for a remote call that has timed out.
 */
using System;


namespace YaRpc.Core
{
	public class YaRpcRemoteCallTimeoutException: YaRpcRemoteCallException
	{
		public YaRpcRemoteCallTimeoutException(): base("The remote call has timed out.")
		{
		}
	}
}
