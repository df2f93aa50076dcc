/*
 * Byte-sized tags for the kinds of values in the native format, numbered 0x00 to 0x0D, with
 * ComplexType as the catch-all for anything else.
 */
namespace YaRpc.Connections.Native
{
    internal enum YaRpcNativeCommonType : byte
    {
        BackReference = 0x00,
        Boolean = 0x01,
        Byte = 0x02,
        Int16 = 0x03,
        Int32 = 0x04,
        Int64 = 0x05,
        Single = 0x06,
        Double = 0x07,
        Decimal = 0x08,
        DateTime = 0x09,
        TimeSpan = 0x0A,
        Guid = 0x0B,
        Char = 0x0C,
        /// <summary>
        /// <para>For any other (complex) type.</para>
        /// </summary>
        ComplexType = 0x0D,
    }
}
