/*
 * Byte tags for serialized element kinds: signed and unsigned integers, floating types, date, time
 * span, guid, string, char, and a last code for IYaRpcNativeSerializable data.
 */
using System;
using YaRpc.Core;
using YaRpc.Tools;
using YaRpc.Transports;

namespace YaRpc.Serialization
{
    internal enum ElementTypeCode : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zero byte matches no member.
        /// </summary>
        Boolean = 1,
        Byte = 2,
        SByte = 3,
        Int16 = 4,
        UInt16 = 5,
        Int32 = 6,
        UInt32 = 7,
        Int64 = 8,
        UInt64 = 9,
        Single = 10,
        Double = 11,
        Decimal = 12,
        DateTime = 13,
        TimeSpan = 14,
        Guid = 15,
        String = 16,
        Char = 17,
        /// <summary>
        /// <para>For any kind of serializable data the serializer can interchange.</para>
        /// </summary>
        IYaRpcNativeSerializable = 18,
    }
}
