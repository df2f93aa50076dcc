using System;

namespace YaRpc.Core
{
    /// <summary>
    /// <para>Describes a specific attribute of a remote call request.</para>
    /// </summary>
    [Flags]
    public enum YaRpcRequestFlags : uint
    {
        /// <summary>
        /// <para>No specific call attributes specified.</para>
        /// </summary>
        None = 0,

        /// <summary>
        /// <para>The request is being interleaved on the client side (a response has not been received yet) and a nested request is about to be issued
        /// by a dispatch server thread, or the opposite happens (and a nested request is about to be issued on the client side when the dispatch server thread
        /// is being blocked).</para>
        /// <para>
        /// This attribute is probed by remote client in order to forbid the remote call from being nested by the remote methods
        /// serving the remote requests until this call is being active; and/or to allow the remote call to nest the remote methods for
        /// which the nested call were originated from.
        /// </para>
        /// <para>
        /// No effect on the YaRpcConnection.RemoteCall() method.
        /// </para>
        /// </summary>
        NoSingleThreadServing = 0x00000001,

        /// <summary>
        /// <para>Forbids a remote method to make nested remote calls (via the same connection, on the opposite site) while serving this request.</para>
        /// <para>
        /// This attribute is probed on the dispatch worker side and affects when this nesting is allowed. Having the server
        /// responding this remote call does not preclude the specific remote method from making other nested remote calls, as specified by this attribute.
        /// </para>
        /// <para>No effect on the YaRpcConnection.RemoteCall() method.</para>
        /// </summary>
        /// <seealso cref="YaRpcMethodFlags.NoNesting"/>
        NoRemoteNesting = 0x00000002,

        /// <summary>
        /// <para>DEPRECATED (use 'NoRemoteNesting' instead).</para>
        /// <para>See Also 'NoRemoteNesting'</para>
        /// </summary>
        /// <see cref="NoRemoteNesting"/>
        NoLocalNesting = 0x00000002,

        /// <summary>
        /// <para>Also referenced as a 'send it and forget it' attribute.</para>
        /// <para>Indicates that remote method will not respond by any means (e.g., it will raise neither an exception, nor a return value,
        /// nor output or by-ref/in-out argument), and client will not wait for any response. This allows to reduce the time client side
        /// waits for the call to finish.</para>
        /// <para>Nesting attribute will still be respected by the server side.</para>
        /// <para>If this call has not been serialized, client will be waiting forever. It may be desirable to not use this flag just to trace
        /// outgoing messages - set your custom tracing/logging flag instead.</para>
        /// <para>When using a client-side reliability over transports that are notoriously broken (e.g. UDP), that may even be
        /// the other way round: the client could send one-way messages several times, just to make sure the message gets through.</para>
        /// <para>
        /// Also, when used with a YaRpcTcpTransport, this attribute gives a change to implement here custom DoS-attack resistant TCP/IP server,
        /// since client is always connected and never reads from the connection. Note that TCP/IP library will always suffer from
        /// a packet overload attack until the connection is estabilished; however, by using this attribute you can make sure
        /// to effectively kill the connection, even if the attacker forever keeps it alive per every sent packet(s).
        /// Make sure to use 'Open' state of a YaRpcTcpTransport, so the Nagle's algorythm can be still respected.
        /// </para>
        /// <para>Only affects the YaRpcConnection.RemoteCall() method</para>
        /// </summary>
        OneWay = 0x00000004,

        /// <summary>
        /// <para>Tells the remote side to suppress raising any exception as a response in any situation.
        /// Useful when the call is marked with the 'OneWay' attribute, and responses from the remote server shall not be enabled
        /// (e.g. 'close the connection because of idle' type of requests).</para>
        /// <para>Note that this attribute does not limit exceptions in the case of bad error conditions (e.g. out of memory, or corrupt stream
        /// when a serialized arguments have not been deserialized yet).</para>
        /// </summary>
        NoExceptionThrowing = 0x00000008,

        /// <summary>
        /// <para>The response has lots of small arguments, majority has by-reference arguments, or call has immense parameters compared to their time execution.
        ///On the client side, this attribute is probed to allow an asynchronous call has not arrived to be serialized to the
        /// receiving context in the YaRpc infrastructure, so there is only a limited amount of time between the response coming and
        /// the call's own completition deserialization. (So, it does not mean that the IAsyncResul Callback with the asynchronous call
        /// is occurring after the response arrives, but it means that the call will be returned from its own BeginEndRequest()
        /// AfterxWait signalization some more time after the response has arrived; the call is returned only after the response
        /// streams to the appropriate arguments). This also applyes to any exception that is trowed by the response on the client
        /// side. However, this behavior is absolutelly transparent to the client - what happens from YaRpc perspective is that
        /// synchronization to the appropriate call object is a more lazzy.
        /// </para>
        /// </summary>
        SlowResponseDeserialization = 0x00000010,

        /// <summary>
        /// <para>Do not send exception in response when input serialized size is different to what current version of executable
        /// expects them to be.</para>
        /// </summary>
        ExactInputsMatch = 0x00000020,

        /// <summary>
        /// <para>Do not send exception in response when output serialized size is different to what calling side expects them to be.</para>
        /// </summary>
        ExactOutputsMatch = 0x00000040,
    }
}
