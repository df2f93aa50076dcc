using System;
using System.IO;
using YaRpc.Core;

namespace YaRpc.Connections.Native
{
    /// <summary>
    /// <para>
    /// Provides functionality for handling serialization surrogates for objects of the native factory. This
    /// is a more general interface compared to <c>IYaRpcNativeSerializationFactory</c>.
    /// </para>
    /// </summary>
    public interface IYaRpcNativeSerializationSurrogate
    {
        /// <summary>
        /// <para>Serializes the graph of the given object, and store data to the given serialization context.</para>
        /// <para>External context (as accessible by <see cref="Context"/> property) shall
        /// be detected within serialization context if to be used by underlying serialization engine.
        /// If <see cref="Context"/> is <b>null</b>, no external context to serialize or deserialize an object graph is allowed.</para>
        /// </summary>
        /// <param name="context">Serialization context holding formatter.</param>
        /// <param name="type">Expected type of an object to be serialized (equals the object type unless otherwise specified
        /// by a serialization infrastructure).</param>
        /// <param name="obj">Object to serialize.</param>
        /// <returns>A bool value indicating whether this surrogate recognizes the given type and handles serialization. When it returns <b>false</b>,
        /// the stream position is not changed and the serializer shall proceed to another serializer.</returns>
        /// <exception cref="ArgumentNullException"><c>context</c> or <c>type</c> argument is <b>null</b>.</exception>
        /// <exception cref="ArgumentException">The given stream object is not a supported stream type.</exception>
        /// <exception cref="IOException">An I/O error occurred (inner exception may hold awailable information).</exception>
        /// <exception cref="InvalidOperationException">Surrogate class is inconsistent with its inner object graph (error indication).</exception>
        /// <exception cref="NotSupportedException">The provided serialization context or requested operation
        /// is not supported by the serializer.</exception>
        /// <exception cref="YaRpcTransportException">A connection was broken and the operation cannot continue on a YaRpc.BuiltinTransports.</exception>
        bool Serialize(YaRpcNativeSerializationContext context, Type type, object obj);

        /// <summary>
        /// <para>Deserializes the next available object graph from the given serialization context.</para>
        /// <para>External context (as accessible by <see cref="Context"/> property) shall
        /// be detected within serialization context if to be used by underlying serialization engine.
        /// If <see cref="Context"/> is <b>null</b>, no external context to serialize or deserialize an object graph is allowed.</para>
        /// </summary>
        /// <param name="context">Serialization context holding formatter.</param>
        /// <param name="type">Expected type of an object to be deserialized.</param>
        /// <param name="obj">Deserialized object.</param>
        /// <returns>A bool value indicating whether this surrogate recognizes the given type and handles serialization. When it returns <b>false</b>,
        /// the stream position is not changed and the serializer shall proceed to another serializer.</returns>
        /// <exception cref="ArgumentNullException"><c>context</c> or <c>type</c> argument is <b>null</b>.</exception>
        /// <exception cref="ArgumentException">The given serialization context has incorrect format, holds a different expected type,
        /// or a type of the desired object is not registered with a serialization context.</exception>
        /// <exception cref="IOException">An I/O error occurred (inner exception may hold awailable information).</exception>
        /// <exception cref="InvalidOperationException">Invalid serialization context was given.</exception>
        /// <exception cref="NotSupportedException">The provided serialization context or requested operation
        /// is not supported by the serializer.</exception>
        /// <exception cref="SerializationException">An object type was recognized, but error occurred while trying
        /// to initialize it (inner exception may hold awailable information).</exception>
        /// <exception cref="YaRpcTransportException">A connection was broken and the operation cannot continue on a YaRpc.BuiltinTransports.</exception>
        bool Deserialize(YaRpcNativeDeserializationContext context, Type type, out object obj);
    }
}
