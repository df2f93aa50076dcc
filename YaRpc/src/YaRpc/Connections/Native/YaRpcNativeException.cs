/*
 * Exception type for protocol errors of the binary connection, such as bad argument counts or
 * context tables; its constructors are internal, so only this assembly creates it.
 */
using System;
using YaRpc.Core;

namespace YaRpc.Connections.Native
{
	public class YaRpcNativeException : YaRpcException
	{
		internal YaRpcNativeException(string message) : base(message) {}
		internal YaRpcNativeException(string message, params object[] args) : base(message, args) {}
		internal YaRpcNativeException(Exception innerException, string message) : base(innerException, message) {}
		internal YaRpcNativeException(Exception innerException, string message, params object[] args) : base(innerException, message, args) {}
	}
}
