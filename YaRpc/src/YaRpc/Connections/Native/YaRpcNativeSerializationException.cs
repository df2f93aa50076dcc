/*
 * Subclass of YaRpcNativeException with the same four internal constructors, so it can be caught
 * on its own or together with the other binary protocol errors.
 */
using System;

namespace YaRpc.Connections.Native
{
	public class YaRpcNativeSerializationException : YaRpcNativeException
	{
		internal YaRpcNativeSerializationException(string message) : base(message) {}
		internal YaRpcNativeSerializationException(string message, params object[] args) : base(message, args) {}
		internal YaRpcNativeSerializationException(Exception innerException, string message) : base(innerException, message) {}
		internal YaRpcNativeSerializationException(Exception innerException, string message, params object[] args) : base(innerException, message, args) {}
	}
}
