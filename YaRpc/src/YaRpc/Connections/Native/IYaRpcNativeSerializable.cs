using System;
using YaRpc.Serialization;

namespace YaRpc.Connections.Native
{
    /// <summary>
    /// <para>Providing surrogate for a serializable object in order to be serialized (see 'SerializableObjectSurrogate`1' class).</para>
    /// </summary>
    public interface IYaRpcNativeSerializable
    {
        /// <summary>
        /// <para>Writes the current object to the destination serialization context.</para>
        /// <para>The given context is not a connection context. Therefore, YaRpc requests cannot exist in this context,
        /// because transferring YaRpc requests inside an YaRpc request is not supported in YaRpc version-1.</para>
        /// </summary>
        /// <param name="context">The destination serialization context.</param>
        /// <exception cref="NotSupportedException">Writting an object is not supported by the given serialization context.</exception>
        /// <exception cref="IOException">An I/O related error. See the exception properties for more information.</exception>
        void WriteTo(YaRpcNativeSerializationContext context);

        /// <summary>
        /// <para>Reads the current object from the source deserialization context.</para>
        /// </summary>
        /// <param name="context">The source deserialization context.</param>
        /// <exception cref="NotSupportedException">Reading an object is not supported by the given deserialization context.</exception>
        /// <exception cref="IOException">An I/O related error. See the exception properties for more information.</exception>
        void ReadFrom(YaRpcNativeDeserializationContext context);
    }
}
