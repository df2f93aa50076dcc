/*
 * Central factory for the library's error objects, keeping their messages in one place. Most
 * members build and return an exception for the caller to throw, while Reader_MagicNumberInvalid
 * throws directly.
 */
using System.Reflection;
using YaRpc.Connections.Native;
using System;
using YaRpc.Serialization;
using YaRpc.Core;


namespace YaRpc.InternalUtils
{
  internal static class ThrowHelper
  {
    /// <summary>
    /// Reports the object's runtime type, or ??? when obj is null, together with the stream's read
    /// position at the failure.
    /// </summary>
    internal static void Reader_MagicNumberInvalid(YaRpcSmartStream stream, string magicExpected, string magicFound, object obj)
    {
			throw new YaRpcSerializationException("The deserialization stream is not valid, the object's magic number is not correct "
				+ "(object type {0}, expected {1}, was {2}, stream position {3}).",
				(obj == null ? "???" : obj.GetType().FullName), magicExpected, magicFound, stream.Read_Position);
    }


    public static Exception CountNegative() {
      return new ArgumentException("Count is a negative value.");
    }


    public static Exception OffsetGreaterThanBufferLength() {
      return new ArgumentException("Offset is greater than buffer length.");
    }


    public static Exception OffsetNegative() {
      return new ArgumentException("Offset is a negative value.");
    }


    /// <summary>
    /// All three numbers go into the message, for example offset 10 and count 20 on a 25-byte
    /// buffer.
    /// </summary>
    public static Exception OffsetPlusCountGreaterThanBufferLength(long offset, long count, long bufferLength) {
      return new ArgumentException("Offset plus count is greater than buffer length (offset " + offset.ToString()
        + ", count " + count.ToString() + ", buffer length " + bufferLength.ToString() + ").");
    }


    /// <summary>
    /// The argument name is fixed to bytes, whatever the caller's own parameter is called.
    /// </summary>
    internal static ArgumentException Stream_BlockSizeOutOfRange(int from, int to)
    {
      return new ArgumentException("Number of bytes must be in range from " + from.ToString() + " to " + to.ToString() + ".", "bytes");
    }


    public static Exception Stream_PositionOutOfRange(long from, long to) {
      return new ArgumentException("The position must be in range from " + from.ToString() + " to " + to.ToString() + ".");
    }


    public static Exception StreamWrapper_RWPositionsInconsistent() {
      throw new InvalidOperationException("The read and write position in underlying stream are not consistent.");
    }


    /// <summary>
    /// Both counts go into the message, for example 2 args provided where the method definition has
    /// 3 inputs.
    /// </summary>
    public static Exception Stub_InputsCountNotValid(Type type, MethodInfo methodInfo, int provided, int expected)
    {
      return new YaRpcException("Number of input arguments provided does not correspond to inputs definition of this method (type '{0}', method '{1}', {2} args provided, {3} expected).",
        type.FullName, methodInfo, provided, expected);
    }


    public static Exception Stub_MethodKeyNull()
    {
      return new ArgumentException("Method key must not be null", "request");
    }


    public static Exception Reader_MaxLengthNegative()
    {
      return new ArgumentOutOfRangeException("maxLength", "Maximum length must be greater than zero.");
    }


    public static Exception Reader_MaxLengthExceeded()
    {
      return new YaRpcSerializationException("Length of the string is greater than maximum allowed length.");
    }


    /// <summary>
    /// Uses the standard EndOfStreamException, so callers catching that IO type also see reads past
    /// the end.
    /// </summary>
    public static Exception Stream_EndOfStream()
    {
      return new System.IO.EndOfStreamException("Attempted to read past the end of the stream, or writes have not been flushed.");
    }


    /// <summary>
    /// Raised for encodings whose worst-case byte count per character is above 8, which YaRpcWriter
    /// and YaRpcReader cannot take.
    /// </summary>
    public static Exception Writer_EncodingMaxByteCountInvalid()
    {
      return new ArgumentException("The encoding provided needs more that 8 bytes per character and thus cannot be used with YaRpcWriter or YaRpcReader.");
    }


    /// <summary>
    /// The back-ref is shown relative to the current position: with stream position 100 and
    /// back-ref position 40 the message shows -60. A null type prints as &lt;null&gt;.
    /// </summary>
    public static Exception NativeSerializer_BackRefNotFound(Type type, Int64 streamPosition, byte signature, Int64 backRefPosition)
    {
      return new YaRpcNativeSerializationException("Deserialization failed, cannot find back-referenced object (type '{0}', position {1}, signature 0x{2:X}, back-ref {3}).",
        type != null ? type.FullName : "<null>", streamPosition, signature, backRefPosition - streamPosition);
    }


    public static Exception HowTheHellWeGotHere(int code)
    {
      return new InvalidOperationException("How the hell we got here (" + code.ToString() + ")?");
    }


    /// <summary>
    /// The signature byte prints in hex through the {2:X} format, so 31 appears as 0x1F.
    /// </summary>
    public static Exception NativeSerializer_SignatureInvalid(Type type, Int64 streamPosition, byte signature) {
      return new YaRpcNativeSerializationException("Deserialization failed, the object's signature does not match requested type (type '{0}', position {1}, signature 0x{2:X}).",
        type != null ? type.FullName : "<null>", streamPosition, signature);
    }


    /// <summary>
    /// Gives the same type, position and hex signature details as the other native-serializer
    /// errors, so failures at one offset can be matched up.
    /// </summary>
    public static Exception NativeSerializer_LengthNegative(Type type, Int64 streamPosition, byte signature)
    {
      return new YaRpcNativeSerializationException("Deserialization failed, the length of object is negative (type '{0}', position {1}, signature 0x{2:X}).",
        type != null ? type.FullName : "<null>", streamPosition, signature);
    }


    public static Exception NativeSerializer_BackRefToNullObject(Type type, Int64 streamPosition, byte signature, Int64 backRefPosition)
    {
      return new YaRpcNativeSerializationException("Deserialization failed, back-references to null objects are not supported (type '{0}', position {1}, signature 0x{2:X}, back-ref {3}).",
        type != null ? type.FullName : "<null>", streamPosition, signature, backRefPosition - streamPosition);
    }
  }
}
