using System;

using YaRpc.InternalUtils;


namespace YaRpc.Connections.Native
{
    /// <summary>
    ///   An interface supported by on-wire serializer to enable user-specific type serialization.
    /// </summary>
    /// <remarks>
    ///   An object supporting this interface can be registered as a serializer for user-specific
    ///   types (that are not natively supported by the YA-RPC protocol).
    ///   <para>
    ///     See <see cref="YaRpcNativeSerializer.RegisterSerializationSurrogate" /> method
    ///     for more information.
    ///   </para>
    /// </remarks>
    public
    interface IYaRpcNativeSerializationSurrogate
    {
        /// <summary>
        ///   Serializes an object into the serialization context.
        /// </summary>
        /// <param name="context">
        ///   A serialization context to write to.
        /// </param>
        /// <param name="type">
        ///   Type of the <paramref name="obj" /> parameter.
        /// </param>
        /// <param name="obj">
        ///   An object to serialize.
        /// </param>
        /// <returns>
        ///   The <see langword="true" /> value if this surrogate serialized the object,
        ///   the <see langword="false" /> value if this surrogate knows nothing about the
        ///   object type.
        /// </returns>
        bool Serialize(YaRpcNativeSerializationContext context, Type type, Object obj);


        /// <summary>
        ///   Deserializes an object from the deserialization context.
        /// </summary>
        /// <param name="context">
        ///   A deserialization context to read from.
        /// </param>
        /// <param name="type">
        ///   The expected type of the object to deserialize.
        /// </param>
        /// <param name="obj">
        ///   A reference to a variable that will receive the deserialized object.
        /// </param>
        /// <returns>
        ///   The <see langword="true" /> value if this surrogate deserialized the object,
        ///   the <see langword="false" /> value if this surrogate knows nothing about the
        ///   object type.
        /// </returns>
        bool Deserialize(YaRpcNativeDeserializationContext context, Type type, out Object obj);
    }//end of interface IYaRpcNativeSerializationSurrogate
}//end of namespace YaRpc.Connections.Native
