/*
 * Connection type whose serialization, receiving-control and deserialization overrides all throw
 * NotSupportedException, so any message sent or received through it fails at the first protocol
 * step. It follows the same YaRpcConnectionBase contract the binary connection implements:
 * serialize, control receiving, then deserialize in a top and a bottom half.
 */
using System;
using YaRpc.Core;
using YaRpc.Serialization;

namespace YaRpc.Connections.NetRemoting
{
	public class YaRpcConnectionNetRemoting : YaRpcConnectionBase
	{
		protected override void SerializeMessage(YaRpcRequest request, RemoteCallInfo remoteCallInfo, YaRpcSmartStream stream)
		{
			throw new NotSupportedException();
		}

		protected override void SerializeMessage(YaRpcResponse result, LocalCallInfo localCallInfo, YaRpcSmartStream stream)
		{
			throw new NotSupportedException();
		}

        protected override string ControlMessageReceiving(YaRpcSmartStream stream, MessageReceivingAction action)
		{
			throw new NotSupportedException();
		}

		protected override object DeserializeMessage(YaRpcSmartStream stream, out object callInfo)
		{
			throw new NotSupportedException();
		}

		protected override void DeserializeMessageBottomHalf(LocalCallInfo localCallInfo)
		{
			throw new NotSupportedException();
		}

		protected override void DeserializeMessageBottomHalf(RemoteCallInfo remoteCallInfo)
		{
			throw new NotSupportedException();
		}
	}
}
