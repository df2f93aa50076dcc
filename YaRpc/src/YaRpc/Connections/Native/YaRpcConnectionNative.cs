/*
 * Frames RPC requests and responses in a binary protocol where each message is a 32-byte header
 * followed by a body. The header holds 8 bytes of magic, version, type and flags, then an 8-byte
 * body length, then a 16-byte call GUID. Sending writes the header with a placeholder length,
 * serializes the body, then seeks back to offset 8 and patches in the real length. Receiving is a
 * state machine in ControlMessageReceiving that asks for exactly the header, then exactly the
 * declared body, and parks a MessageInfo in stream.Tag. DeserializeMessage reads only the routing
 * part, and the matching DeserializeMessageBottomHalf later continues with the same reader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using YaRpc.Core;
using YaRpc.InternalUtils;
using YaRpc.Serialization;
using YaRpc.Transports;

namespace YaRpc.Connections.Native
{
	/// <summary>
	/// YNP connection implements the YNP binary protocol.
	/// </summary>
	public class YaRpcConnectionNative : YaRpcConnectionBase
	{
		#region Protocol constants

		/// <summary>
		/// The magic number bytes every YNP protocol message starts with ('Y', 'N', 'P').
		/// </summary>
		protected const  byte MESSAGE_MAGIC_0                    = (byte)89;
		protected const  byte MESSAGE_MAGIC_1                    = (byte)78;
		protected const  byte MESSAGE_MAGIC_2                    = (byte)80;

		/// <summary>
		/// Defines protocol version. Clients must check this number to match YNP protocol version support.
		/// </summary>
		protected const  byte MESSAGE_PROTOCOL_VERSION           = (byte)2;

		/// <summary>
		/// Defines the header size. The header includes the 8 bytes of message body length and
		/// the call GUID; the header must be first received entirely before the body is received.
		/// </summary>
		protected const  int  MESSAGE_HEADER_SIZE                = 32;

		/// <summary>
		/// Defines the marker position where this protocol message's length is to be written into after serialization.
		/// </summary>
		protected const  int  MESSAGE_HEADER_LENGTH_POSITION     = 8;

		/// <summary>
		/// Upper bounds passed to ReadString for the object and method keys of an incoming request;
		/// a longer key makes DeserializeMessage reject the request.
		/// </summary>
		protected const  int  MAX_OBJECT_KEY_LENGTH              = 128;
		protected const  int  MAX_METHOD_KEY_LENGTH              = 128;
		public    const  int  DEFAULT_TCP_PORT                   = 1234;
		public    const  int  DEFAULT_TCP_SSL_PORT               = 1235;

		#endregion

		#region Serialization

		/// <summary>
		/// Writes the beginning of the message header. The message header has no meaning on its own; it is
		/// followed by type-dependent data. Both requests and responses must contain this part written into
		/// the stream as soon as possible.
		/// </summary>
		/// <param name="writer">
		/// The target writer.
		/// </param>
		/// <param name="messageType">
		/// Type of the message to be sent.
		/// </param>
		/// <param name="specificFlags">
		/// Message type specific flags.
		/// </param>
		/// <param name="callGuid">
		/// The original call GUID.<p>
		/// The GUID of the original call. In case of request, the guid is just generated. In case of
		/// response, the guid is the one passed in the request.
		/// </param>
		protected unsafe void WriteHeader(YaRpcWriter writer, MessageType messageType, byte specificFlags, ref Guid callGuid)
		{
			YaRpcSmartStream stream = writer.Stream;
			MessageFlags flags = MessageFlags.None;

			// The flag records the sender's byte order so the receiver can build its reader to
			// match, since values are written in host order.
			if(YaRpcWriter.HW_IS_BIG_ENDIAN)
			{
				flags |= MessageFlags.BigEndian;
			}

			// Layout of the first 8 bytes: 0-2 magic, 3 version, 4 message type, 5 common flags, 6
			// type-specific flags, 7 reserved; ControlMessageReceiving reads them at the same
			// offsets.
			byte* bytes = stackalloc byte[8];

			bytes[0] = MESSAGE_MAGIC_0 ;
			bytes[1] = MESSAGE_MAGIC_1 ;
			bytes[2] = MESSAGE_MAGIC_2 ;
			bytes[3] = MESSAGE_PROTOCOL_VERSION;
			*(MessageType*)&bytes[4] = messageType;
			*(MessageFlags*)&bytes[5] = flags;
			bytes[6] = specificFlags;
			bytes[7] = 0; // future use (currently unused)

			stream.Write_PutBytesMax8(bytes, 8);

			//placeholder for the body length, rewritten after the message is serialized
			stream.Write_PutBytesMax8(bytes, 8);

			// The 16-byte GUID fills offsets 16-31, completing the 32-byte header (8 + 8 + 16).
			writer.Write(callGuid);
		}

		/// <summary>
		/// Writes an entry count as a zet code and then that many key/value string pairs; a null
		/// dictionary is written as count 0, which ReadContextData turns back into null.
		/// </summary>
		protected void WriteContextData(YaRpcWriter writer, Dictionary<string, string> contextData)
		{
			int notNullCount = contextData != null ? contextData.Count : 0;

			writer.WriteZetCode(notNullCount);

			if(notNullCount > 0)
			{
				foreach(KeyValuePair<string, string> kv in contextData)
				{
					// The count is fixed before enumeration, so the number of pairs on the wire
					// always matches it: extra entries are cut off here, and if fewer are
					// enumerated the loop below pads with null pairs. E.g. count 3 with 2 entries
					// enumerated writes one null/null pair.
					if(notNullCount-- == 0)
					{
						break; //the collection was modified => we threat the rest as null data
					}

					writer.WriteString(kv.Key);
					writer.WriteString(kv.Value);
				}

				while(notNullCount-- > 0)
				{
					writer.WriteString((string)null);
					writer.WriteString((string)null);
				}
			}
		}

		/// <summary>
		/// Writes the exception in the order DeserializeMessageBottomHalf(RemoteCallInfo) reads it:
		/// a code (0 here), type full name, message, stack trace, then a counted list of Data
		/// entries whose keys and values are converted with ToString, nulls kept as null.
		/// </summary>
		protected void WriteException(YaRpcWriter writer, Exception exception)
		{
			writer.WriteZetCode(0); //Future use - currently unused
			writer.WriteString(exception.GetType().FullName);
			writer.WriteString(exception.Message);
			writer.WriteString(exception.StackTrace);

			IDictionary edata = exception.Data;

			int notNullCount = 0;

			notNullCount += edata.Count;

			writer.WriteZetCode(notNullCount);

			if(notNullCount > 0)
			{
				foreach(DictionaryEntry kv in edata)
				{
					// Same count guard as in WriteContextData: the number of pairs written always
					// equals the count already sent.
					if(notNullCount-- == 0)
					{
						break; //the collection was modified => we threat the rest as null data
					}

					object key = kv.Key;
					object value = kv.Value;

					writer.WriteString(key != null ? key.ToString() : null);
					writer.WriteString(value != null ? value.ToString() : null);
				}

				while(notNullCount-- > 0)
				{
					writer.WriteString((string)null);
					writer.WriteString((string)null);
				}
			}
		}

		/// <summary>
		/// Request wire order after the header: the nesting GUID only when NoNesting is clear,
		/// object key, method key, context data, input count, then each input serialized by the
		/// type of its definition.
		/// </summary>
		protected override void SerializeMessage(YaRpcRequest request, RemoteCallInfo callInfo, YaRpcSmartStream stream)
		{
			YaRpcWriter writer = new YaRpcWriter(stream, null, YaRpcWriter.HW_IS_BIG_ENDIAN);
			YaRpcRequestFlags callInfoFlags = callInfo.Flags;
			MessageRequestFlags flags = MessageRequestFlags.None;

			if((callInfoFlags & YaRpcRequestFlags.OneWay) != 0)
			{
				flags |= MessageRequestFlags.OneWay;
			}

			// NoNesting is also set when there is no parent call GUID, so the 16-byte nesting GUID
			// is written only when it carries a value; the receiver reads it under the same flag
			// test.
			if((callInfoFlags & YaRpcRequestFlags.NoRemoteNesting) != 0 || callInfo.NestedToCallGuid == default(Guid))
			{
				flags |= MessageRequestFlags.NoNesting;
			}

			if((callInfoFlags & YaRpcRequestFlags.ExactInputsMatch) != 0)
			{
				flags |= MessageRequestFlags.ExactInputsMatch;
			}

			WriteHeader(writer, MessageType.Request, (byte)flags, ref callInfo.CallGuid);

			if((flags & MessageRequestFlags.NoNesting) == 0)
			{
				writer.Write(callInfo.NestedToCallGuid);
			}

			//Write _request data into stream
			writer.WriteString(request.ObjectKey);
			writer.WriteString(request.MethodKey);

			WriteContextData(writer, request.Context);

			// A null input array is sent as count 0.
			object[] inputs = request.Inputs ?? Utils.EMPTY_OBJECT_ARRAY;
			int inputCnt = inputs.Length;

			writer.WriteZetCode(inputCnt);

			if(inputCnt > 0)
			{
				IList<YaRpcValueDefinition> inputDefs = request.InputsDefinition;

				if(inputCnt > 0)
				{
					// Every sent input needs a definition at the same index; extra definitions
					// beyond the input count are allowed.
					if(inputDefs == null || inputDefs.Count < inputCnt)
					{
						throw new YaRpcNativeException("The definition for some request's input argument is missing.");
					}
				}

				YaRpcNativeSerializationContext context = new YaRpcNativeSerializationContext(writer, this);

				for(int i = 0; i < inputCnt; i++)
				{
					YaRpcNativeSerializer.Serialize(context, inputDefs[i].Type, inputs[i]);
				}
			}

			//Write GUEST DATA LENGTH (now we can)
			stream.Write_Position = MESSAGE_HEADER_LENGTH_POSITION;
			// Seeks back to offset 8 and overwrites the placeholder with the body size, the total
			// length minus the 32-byte header; e.g. a 100-byte message stores 68. This must come
			// last, after every body byte is written.
			writer.Write(stream.Length - MESSAGE_HEADER_SIZE);
		}

		/// <summary>
		/// A response with an Exception is sent as MessageType.Exception carrying context plus the
		/// exception record; otherwise as MessageType.Response with context, output count and
		/// outputs typed by the method definition's Outputs.
		/// </summary>
		protected override void SerializeMessage(YaRpcResponse response, LocalCallInfo callInfo, YaRpcSmartStream stream)
		{
			YaRpcWriter writer = new YaRpcWriter(stream, null, YaRpcWriter.HW_IS_BIG_ENDIAN);
			Exception exception = response.Exception;
			MessageType msgType = exception == null ? MessageType.Response : MessageType.Exception;
			MessageResponseFlags flags = MessageResponseFlags.None;

			// A null MethodDefinition leaves the flag clear.
			if(callInfo.MethodDefinition != null && (callInfo.MethodDefinition.Flags & YaRpcMethodFlags.ExactOutputsMatch) != 0)
			{
				flags |= MessageResponseFlags.ExactOutputsMatch;
			}

			WriteHeader(writer, msgType, (byte)flags, ref callInfo.CallGuid);

			//Write _response data into stream

			WriteContextData(writer, response.Context);

			if(exception != null)
			{
				WriteException(writer, response.Exception);
			}
			else
			{
				object[] outputs = response.Outputs ?? Utils.EMPTY_OBJECT_ARRAY;
				int outputCnt = outputs.Length;

				writer.WriteZetCode(outputCnt);

				if(outputCnt > 0)
				{
					IList<YaRpcValueDefinition> outputDefs = callInfo.MethodDefinition.Outputs;

					if(outputCnt > 0)
					{
						if(outputDefs == null || outputDefs.Count < outputCnt)
						{
							throw new YaRpcNativeException("The definition for some response's output argument is missing.");
						}
					}

					YaRpcNativeSerializationContext context = new YaRpcNativeSerializationContext(writer, this);

					for(int i = 0; i < outputCnt; i++)
					{
						YaRpcNativeSerializer.Serialize(context, outputDefs[i].Type, outputs[i]);
					}
				}
			}

			//Write GUEST DATA LENGTH (now we can)
			stream.Write_Position = MESSAGE_HEADER_LENGTH_POSITION;
			// Same length back-patch as for requests.
			writer.Write(stream.Length - MESSAGE_HEADER_SIZE);
		}

		#endregion

		#region Deserialization

		/// <summary>
		/// Auxiliary message info object.
		/// </summary>
		protected class MessageInfo
		{
			/// <summary>
			/// Filled by ControlMessageReceiving from the header and stored in stream.Tag;
			/// DeserializeMessage and the bottom halves take it back from the tag, including
			/// Reader, which carries the read position from one half to the other.
			/// </summary>
			public MessageType MessageType;
			public MessageFlags MessageFlags;
			public YaRpcReader Reader;
			public Guid CallGuid;
			public long BodyLength;
			/// <summary>
			/// Non-null when the body is skipped; DeserializeMessage then returns this string
			/// instead of a message object.
			/// </summary>
			public string IgnoreReason;
			/// <summary>
			/// Set only for Response and Exception messages, looked up in _pendingCalls by call
			/// GUID.
			/// </summary>
			public RemoteCallInfo RemoteCallInfo;
			/// <summary>
			/// Only one of the two flag fields is set, chosen by MessageType, since both come from
			/// header byte 6.
			/// </summary>
			public MessageRequestFlags RequestFlags;
			public MessageResponseFlags ResponseFlags;
		}

		/// <summary>
		/// Header byte 4; any other value makes ControlMessageReceiving reject the message.
		/// </summary>
		protected enum MessageType : byte
		{ 
			Request = 0x01,
			Response = 0x02,
			Exception = 0x04,		
		}

		[Flags]
		protected enum MessageFlags : byte
		{
			None = 0x00,
			/// <summary>
			/// Header byte 5; tells the receiver to read the rest of the message as big-endian.
			/// </summary>
			BigEndian = 0x01,
		}

		[Flags]
		protected enum MessageRequestFlags : byte
		{
			None = 0x00,
			OneWay = 0x01,
			NoNesting = 0x02,
			ExactInputsMatch = 0x04,
		}

		[Flags]
		protected enum MessageResponseFlags : byte
		{
			None = 0x00,
			ExactOutputsMatch = 0x01,
		}

		/// <summary>
		/// Called with the bytes received so far; returns an error string to fail, or null after
		/// filling action with the next step. States by stream length: 0 asks for exactly the
		/// 32-byte header; 32 validates the header and asks for exactly the body, or dispatches
		/// with an IgnoreReason and skips the body; any other length must equal header plus
		/// declared body, and the message is then dispatched and the next header requested.
		/// </summary>
		protected override unsafe string ControlMessageReceiving(YaRpcSmartStream stream, MessageReceivingAction action)
		{
			long receivedLength = stream.Length;

			if(receivedLength == 0)
			{
				//Got fresh message - check protocol and dispatch _request:
				action.Flags = MessageReceivingActionFlags.ReceiveNextData;
				action.ReceiveMinBytes = MESSAGE_HEADER_SIZE;
				action.ReceiveMaxBytes = MESSAGE_HEADER_SIZE;

				return null;
			}
			else if(receivedLength == MESSAGE_HEADER_SIZE)
			{
				MessageInfo info;

				#region Read protocol magic number:
				byte* bytes = stackalloc byte[8];
				stream.Read_GetBytesInternal(bytes, 8);

				if(  bytes[0] != MESSAGE_MAGIC_0
				  || bytes[1] != MESSAGE_MAGIC_1
				  || bytes[2] != MESSAGE_MAGIC_2
				  )
				{
					return "The YNP protocol message received has invalid magic number" +
						" (0x" + bytes[0].ToString("X") +
						bytes[1].ToString("X") +
						bytes[2].ToString("X") + ").";
				}
				//else _ok
				#endregion

				#region Protocol version check:
				if(bytes[3] != MESSAGE_PROTOCOL_VERSION)
				{
					return "The remote endpoint runs a different version of YNP protocol" +
						" (0x" + bytes[3] + ").";
				}
				//else _ok
				#endregion

				#region Read message type and flags:
				stream.Tag = info = new MessageInfo();

				MessageType messageType = (MessageType)bytes[4];

				if(messageType != MessageType.Request && messageType != MessageType.Response && messageType != MessageType.Exception)
				{
					return "The YNP protocol message received has invalid type (0x" + bytes[4].ToString("X") + ").";
				}

				info.MessageType = messageType;
				info.MessageFlags = (MessageFlags)bytes[5];

				if(messageType == MessageType.Request)
				{
					info.RequestFlags = (MessageRequestFlags)bytes[6];
				}
				else
				{
					info.ResponseFlags = (MessageResponseFlags)bytes[6];
				}
				#endregion

				// The reader follows the sender's byte order from the header flag, and is built
				// before the length is read because the length itself is encoded in that order.
				YaRpcReader reader = info.Reader = new YaRpcReader(stream, null, ((info.MessageFlags & MessageFlags.BigEndian) != 0));

				#region Read message body length and GUID:
				long bodyLength = info.BodyLength = reader.ReadInt64();

				// Capping at int.MaxValue keeps the (int) casts of bodyLength below from
				// overflowing.
				if(bodyLength <= 0 || bodyLength > int.MaxValue)
				{
					return "The YNP protocol message header declares zero, negative or too large body length (" + bodyLength + ").";
				}

				info.CallGuid = reader.ReadGuid();

				if(info.CallGuid == default(Guid))
				{
					return "The YNP protocol message has empty request GUID.";
				}
				#endregion

				#region Calculate max message size:
				long maxSize = YaRpcManager.MaxReceiveMessageSize;

				//IMPORTANT: here we enforce valid length between 0 and 2GB (2^31).
				//Thic limit is given by the stream of bytes technique used. It may be
				//raised beyond this limit in future while preserving backward compability, if really needed.
				if(maxSize < 0)
				{
					maxSize = 0;
				}

				if(maxSize > int.MaxValue)
				{
					maxSize = int.MaxValue;
				}
				#endregion

				#region Check receiving message size and 'ignore request' flags:
				// E.g. a limit of 1,000,000 accepts bodies up to 999,968 bytes; if the limit is
				// clamped to 0, every message is ignored, since the body length is at least 1.
				if(bodyLength > maxSize - MESSAGE_HEADER_SIZE)
				{
					info.IgnoreReason = "Message size exceeds the maximum allowed value (maximum is " + maxSize + " bytes, was " + ((double)bodyLength+MESSAGE_HEADER_SIZE) + ").";
					// The message is still dispatched so the reason reaches DeserializeMessage,
					// while the transport discards the body bytes instead of storing them.
					action.Flags = MessageReceivingActionFlags.DispatchReceivedMessage | MessageReceivingActionFlags.IgnoreSubsequentData;
					action.IgnoreBytes = (int)bodyLength;
					return null;
				}

				if(messageType == MessageType.Request)
				{
					if(this._blockIncomingRequests || YaRpcManager.BlockIncomingRequests)
					{
						info.IgnoreReason = "The configuration denies any incoming requests.";
						action.Flags = MessageReceivingActionFlags.DispatchReceivedMessage | MessageReceivingActionFlags.IgnoreSubsequentData;
						action.IgnoreBytes = (int)bodyLength;
						return null;
					}
				}
				else
				{
					// Responses and exception replies are accepted only for a call GUID still held
					// in _pendingCalls; the found RemoteCallInfo is kept in info for
					// DeserializeMessage.
					lock(_pendingCalls)
					{
						if(!_pendingCalls.TryGetValue(info.CallGuid, out info.RemoteCallInfo))
						{
							info.IgnoreReason = "The corresponding pending request was not found (request GUID " + info.CallGuid + ").";
							action.Flags = MessageReceivingActionFlags.DispatchReceivedMessage | MessageReceivingActionFlags.IgnoreSubsequentData;
							action.IgnoreBytes = (int)bodyLength;
							return null;
						}
					}
				}
				#endregion

				//Check _ok => receive rest of the message:
				action.Flags = MessageReceivingActionFlags.ReceiveNextData;
				action.ReceiveMinBytes = (int)bodyLength;
				action.ReceiveMaxBytes = (int)bodyLength;

				return null;
			}
			else
			{
				#region Check the body is really entirely received:
				MessageInfo info = stream.Tag as MessageInfo;

				// A null Tag or a length mismatch means the body did not arrive as the header
				// declared. After dispatch the next read again asks for a 32-byte header, so
				// messages follow one another on the stream.
				if(info != null && receivedLength - MESSAGE_HEADER_SIZE == info.BodyLength)
				{
					action.Flags = MessageReceivingActionFlags.DispatchReceivedMessage | MessageReceivingActionFlags.ReceiveNextData;
					action.ReceiveMinBytes = MESSAGE_HEADER_SIZE;
					action.ReceiveMaxBytes = MESSAGE_HEADER_SIZE;

					return null;
				}
				#endregion

				//something wrong
				return "Invalid number of bytes received or message information was lost!";
			}
		}

		/// <summary>
		/// Top half: for a request it builds LocalCallInfo and reads only the nesting GUID and the
		/// two keys, leaving context and inputs for DeserializeMessageBottomHalf(LocalCallInfo);
		/// for a response or exception it returns an empty YaRpcResponse tied to the pending
		/// RemoteCallInfo. A string return is a rejection reason, and callInfoObj is set before any
		/// such return.
		/// </summary>
		protected override object DeserializeMessage(YaRpcSmartStream stream, out object callInfoObj)
		{
			MessageInfo info = (MessageInfo)stream.Tag;
			YaRpcReader reader = info.Reader;

			if(info.MessageType ==  MessageType.Request)
			{
				#region Extract non-materialized _request:
				LocalCallInfo localCallInfo = new LocalCallInfo();

				localCallInfo.Connection = this;
				localCallInfo.RequestMessageStream = stream;
				localCallInfo.CallGuid = info.CallGuid;
				callInfoObj = localCallInfo;

				if(info.IgnoreReason != null)
				{
					return info.IgnoreReason;
				}

				// Mirrors the sender: the nesting GUID is present only when NoNesting is clear.
				if((info.RequestFlags & MessageRequestFlags.NoNesting) == 0)
				{
					localCallInfo.NestedToCallGuid = reader.ReadGuid();
				}

				YaRpcRequest request = new YaRpcRequest();

				try
				{
					// A key over its limit makes ReadString throw YaRpcSerializationException,
					// which is turned into a rejection string.
					request.ObjectKey = reader.ReadString(MAX_OBJECT_KEY_LENGTH);
					request.MethodKey = reader.ReadString(MAX_METHOD_KEY_LENGTH);
				}
				catch(YaRpcSerializationException)
				{
					return "The object key or method key was too long.";
				}

				if(request.ObjectKey == null || request.MethodKey == null)
				{
					return "The object key or method key was null.";
				}

				// The request is stored on localCallInfo because the bottom half takes it from
				// there.
				localCallInfo.Request = request;
				return request;
				#endregion
			}

			callInfoObj = info.RemoteCallInfo;

			if(info.IgnoreReason != null)
			{
				return info.IgnoreReason;
			}

			return new YaRpcResponse();
		}

		/// <summary>
		/// Continues reading where DeserializeMessage stopped, through the same Reader in the
		/// stream's MessageInfo, so it must run after it and after MethodDefinition is set on
		/// localCallInfo. Reads context, then the input count, then the inputs typed by the method
		/// definition.
		/// </summary>
		protected override void DeserializeMessageBottomHalf(LocalCallInfo localCallInfo)
		{
			MessageInfo info = (MessageInfo)localCallInfo.RequestMessageStream.Tag;
			YaRpcReader reader = info.Reader;

			YaRpcRequest request = localCallInfo.Request;

			YaRpcMethodDefinition methodDef = localCallInfo.MethodDefinition;

			#region Deserialize _request context
			request.Context = ReadContextData(reader);
			#endregion

			#region Deserialize inputs:

			int callInputsCount = reader.ReadZetCodeAsInt32();

			if(callInputsCount < 0)
			{
				throw new YaRpcNativeException("Error processing the request. Number of input arguments was negative.");
			}

			// An exact count is required when either the caller's request flag or the method's own
			// flag asks for it; otherwise a mismatch is absorbed by DeserializeValues.
			if(((info.RequestFlags & MessageRequestFlags.ExactInputsMatch) != 0) || ((methodDef.Flags & YaRpcMethodFlags.ExactInputsMatch) != 0))
			{
				if(callInputsCount != methodDef.Inputs.Count)
				{
					throw new YaRpcNativeException("Error processing the request. The number of input arguments does not match method definition.");
				}
			}

			request.Inputs = DeserializeValues(
				reader,
				callInputsCount,
				methodDef.Inputs
				);

			#endregion
		}

		/// <summary>
		/// Reads the rest of a response body after DeserializeMessage: context first, then either
		/// the output count and outputs typed by the call's OutputsDefinition, or, for an Exception
		/// message, the record WriteException produced, rebuilt as YaRpcRemoteCallException.
		/// </summary>
		protected override void DeserializeMessageBottomHalf(RemoteCallInfo remoteCallInfo)
		{
			MessageInfo info = (MessageInfo)remoteCallInfo.ResponseMessageStream.Tag;
			YaRpcReader reader = info.Reader;

			YaRpcResponse response = remoteCallInfo.Response;

			response.Context = ReadContextData(reader);

			if(info.MessageType ==  MessageType.Response)
			{
				int callOutputsCount = reader.ReadZetCodeAsInt32();

				if(callOutputsCount < 0)
				{
					throw new YaRpcNativeException("Error processing the response. Number of output arguments was negative.");
				}

				if(((info.ResponseFlags & MessageResponseFlags.ExactOutputsMatch) != 0) || ((remoteCallInfo.Flags & YaRpcRequestFlags.ExactOutputsMatch) != 0))
				{
					if(callOutputsCount != remoteCallInfo.OutputsDefinition.Count)
					{
						throw new YaRpcNativeException("Error processing the response. The number of output arguments does not match request definition.");
					}
				}

				response.Outputs = DeserializeValues(reader, callOutputsCount, remoteCallInfo.OutputsDefinition);

				return;
			}

			// Exception messages: code, type, message, stack trace, then Data pairs, in the order
			// WriteException writes them.
			int code = reader.ReadZetCodeAsInt32();
			string type = reader.ReadString();
			string message = reader.ReadString();
			string stackTrace = reader.ReadString();

			YaRpcRemoteCallException exception = new YaRpcRemoteCallException(code, type, message, stackTrace);

			int dataCnt = reader.ReadZetCodeAsInt32();

			while(dataCnt-- > 0)
			{
				string key = reader.ReadString();
				string value = reader.ReadString();

				// Indexer assignment, so a repeated key keeps the last value.
				exception.Data[key] = value;
			}

			response.Exception = exception;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Reads the format written by WriteContextData; a count of zero or less gives null rather
		/// than an empty dictionary, and a null or repeated key throws.
		/// </summary>
		protected Dictionary<string, string> ReadContextData(YaRpcReader reader)
		{
			int dictionaryEntriesCount = reader.ReadZetCodeAsInt32();

			if(dictionaryEntriesCount <= 0)
			{
				return null;
			}

			Dictionary<string, string> contextData = new Dictionary<string, string>();

			for(int i = 0; i < dictionaryEntriesCount; i++)
			{
				string key = reader.ReadString();
				string value = reader.ReadString();

				if(key == null)
				{
					throw new YaRpcNativeException("The message received has invalid context data table - key is null.");
				}

				if(contextData.ContainsKey(key))
				{
					throw new YaRpcNativeException("The message received has invalid context data table - key was not unique.");
				}

				contextData.Add(key, value);
			}

			return contextData;
		}

		/// <summary>
		/// Returns an array sized by the local definitions, not by the sent count: only the first
		/// min(valuesCount, valueDefs.Count) values are read and the rest stay null. E.g. 1 value
		/// sent with 3 definitions gives [v0, null, null]; 3 sent with 2 definitions reads 2 and
		/// leaves the third unread. No definitions give the shared empty array.
		/// </summary>
		protected object[] DeserializeValues(YaRpcReader reader, int valuesCount, IList<YaRpcValueDefinition> valueDefs)
		{
			int ourValuesCount = valueDefs.Count;

			if(ourValuesCount <= 0)
			{
				return Utils.EMPTY_OBJECT_ARRAY;
			}

			object[] values = new object[ourValuesCount];

			if(valuesCount == 0)
			{
				return values;
			}

			YaRpcNativeDeserializationContext context = new YaRpcNativeDeserializationContext(reader, this);

			for(int i = 0, limit = Math.Min(valuesCount, ourValuesCount); i < limit; i++)
			{
				values[i] = YaRpcNativeSerializer.Deserialize(context, valueDefs[i].Type);
			}

			return values;
		}

		/// <summary>
		/// The fields are copied to locals once so the null check and the formatting use the same
		/// transport value; output looks like YNP[state] or YNP[state]+transport.
		/// </summary>
		public override string ToString()
		{
			YaRpcConnectionState state  = (YaRpcConnectionState)_state;
			IYaRpcTransport transport  = _transport;

			return transport != null
				? "YNP[" + state + "]+" + transport
				: "YNP[" + state + "]";
		}

		#endregion
	}
}
