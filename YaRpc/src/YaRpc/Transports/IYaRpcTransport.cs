using System;
using System.Collections.Generic;
using YaRpc.Core;
using YaRpc.Serialization;

namespace YaRpc.Transports
{
    /// <summary>
    /// <para>This delegate is used when informing about the connection is being estabilished at the listening transport.</para>
    /// </summary>
    /// <param name="listeningTransport">The listening transport that routes the connection.</param>
    /// <param name="estabilishedTransport">Routed transport. When this reference
    /// is not stored, the transport is automatically closed in a fair fashion.</param>
    /// <param name="state">An optional context state.</param>
    public delegate void YaRpcChannelEstabilished(IYaRpcTransport listeningTransport, IYaRpcTransport estabilishedTransport, object state);

    /// <summary>
    /// <para>
    /// Describes a current state of a YaRpc physical transport.
    /// </para>
    /// </summary>
    public enum YaRpcTransportState
    {
        /// <summary>
        /// Zero, so a field or array slot of this type that was never assigned reads as
        /// Uninitialized. It has no bit of its own: (state &amp; Uninitialized) is always zero, so
        /// it can only be checked with ==.
        /// </summary>
        Uninitialized = 0,
        /// <summary>
        /// Every value from here on is a distinct single bit (0x1, 0x2, 0x8, 0x10, 0x20), so any OR
        /// of them can be taken apart again. For example, Listening | Accepting is 0x18 and
        /// Connecting | Connected is 0x3.
        /// </summary>
        Connecting = 0x1,
        /// <summary>
        /// State may hold a combination of these values, so test with (State &amp; Connected) != 0.
        /// A plain == Connected check misses a combined value such as Connecting | Connected (0x3).
        /// </summary>
        Connected = 0x2,
        /// <summary>
        /// Bit 0x4 is not assigned, so Listening is 0x8 rather than the next number in sequence. A
        /// new value needs a bit not yet taken to stay separable in combinations.
        /// </summary>
        Listening = 0x8,
        /// <summary>
        /// The enum has no [Flags] attribute, so ToString on a combination such as Listening |
        /// Accepting prints the number 24 rather than the member names.
        /// </summary>
        Accepting = 0x10,
        /// <summary>
        /// This is the highest bit in use. All non-zero values ORed together give 0x3B (59), which
        /// fits the int underlying type.
        /// </summary>
        Closed = 0x20,
    }

    /// <summary>
    /// <para>
    /// Provides support for processing YaRpc messages (the low-level, YaRpc serialized messages), associated with a single
    /// network transport between a sender and a receiver, such that they are buffered on either side and can be
    /// received by the <see cref="YaRpc.Core.YaRpcConnection"/> class.
    /// </para>
    /// </summary>
    /// <see cref="YaRpc.Core.YaRpcConnection"/>
    public interface IYaRpcTransport : IDisposable
    {
        // Queries
        /// <summary>
        /// <para>Gets the current state of the channel (either some static value or combination of 'YaRpcTransportState' flags).</para>
        /// </summary>
        /// <see cref="BeginConnect"/>
        /// <see cref="StartListening"/>
        YaRpcTransportState State { get; }

        /// <summary>
        /// <para>Gets a value indicating whether the current transport was connected from the remote side,
        /// rather than initialized (connected) at this transport.</para>
        /// </summary>
        /// <exception cref="InvalidOperationException">The transport is not open yet (use per creation of a specific type).</exception>
        bool IsServer { get; }

        /// <summary>
        /// <para>Gets or sets a user tag for the 'IYaRpcTransport' object. The object is just stored and passed around
        /// in YaRpc infrastructure, without being interpreted in any way.</para>
        /// </summary>
        /// <exception cref="ObjectDisposedException">Getting or setting the remote connection id, but the object is disposed.</exception>
        object Tag { get; set; }

        // Connection
        /// <summary>
        /// <para>
        /// Asynchronously connects to the remote endpoint.
        /// </para>
        /// </summary>
        /// <param name="address">Address passed to the connect.</param>
        /// <param name="parameters">Optional connection parameters.</param>
        /// <param name="callback">An optional callback object.</param>
        /// <param name="callbackState">An optional context state.</param>
        /// <returns>An object representing the state of the connection attempt (can be later used to abort the connection).</returns>
        /// <see cref="EndConnect"/>
        /// <see cref="State"/>
        /// <exception cref="InvalidOperationException">The transport is in a different state than 'NotStarted' and 'Closed'.
        /// See also the specific transport implementation for other possible exceptions types depending upon the type of the connection method.</exception>
        /// <exception cref="ArgumentException">The address argument is passed as a not-knowledgeable structure by any stack of underlying 'YaRpc.Transports'
        /// implementation.</exception>
        IAsyncResult BeginConnect(string address, IDictionary<string, object> parameters, AsyncCallback callback, object callbackState);

        /// <summary>
        /// <para>
        /// Completes the asynchronous remote call with given connection.
        /// </para>
        /// </summary>
        /// <param name="asyncResult">An object representing the state of the asynchronous operation of connecting.</param>
        /// <see cref="BeginConnect"/>
        /// <see cref="State"/>
        /// <exception cref="ArgumentNullException"><paramref name="asyncResult" /> is <b>null</b>.</exception>
        /// <exception cref="ArgumentException">Unknown asynchronous operation, or the operation has been already ended.</exception>
        /// <exception cref="YaRpcTransportException">The connection process was aborted by the close method.</exception>
        void EndConnect(IAsyncResult asyncResult);

        // Streaming
        /// <summary>
        /// <para>Asynchronously sends all data available from the given stream.
        /// This operation shall not unseek given stream.
        /// <note type="caution">Before this operation completes, no write operation
        /// can be issued on the given stream.</note>
        /// <note type="caution">To avoid the Nagel's algorithm preventing last packet to go away,
        /// this method never leaves a cached packet over the transport (the data is always physically flushed to the physical medium with the given call).</note>
        /// </para>
        /// </summary>
        /// <param name="source">Seekable stream with data to send.</param>
        /// <param name="callback">An optional callback object.</param>
        /// <param name="callbackState">An optional context state.</param>
        /// <returns>An object representing the state of asynchronous operation of send.</returns>
        /// <see cref="EndSend"/>
        /// <exception cref="InvalidOperationException">The transport is not connected.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="source" /> is <b>null</b>.</exception>
        /// <exception cref="YaRpcTransportException">An underlying transport has been closed.
        /// This exception will be thrown only when an underlying transport enables termination notifications
        /// before any of the underlying physical links fail (e.g. YaRpcTcpTransport cannot detect TCP/IP
        /// link failure immediately).</exception>
        /// <exception cref="NotSupportedException"><paramref name="source" /> does not allow seeking.</exception>
        /// <exception cref="ObjectDisposedException"><paramref name="source" /> was closed.</exception>
        IAsyncResult BeginSend(YaRpcSmartStream source, AsyncCallback callback, object callbackState);

        /// <summary>
        /// <para>Completes the asynchronous send operation.</para>
        /// </summary>
        /// <param name="asyncResult">An object representing the state of asynchronous operation of send.</param>
        /// <see cref="BeginSend"/>
        /// <exception cref="ArgumentNullException"><paramref name="asyncResult" /> is <b>null</b>.</exception>
        /// <exception cref="ArgumentException">Unknown asynchronous operation, or the operation has been already ended.</exception>
        void EndSend(IAsyncResult asyncResult);

        /// <summary>
        /// <para>Asynchronously receives data from the underlying transport to the given stream.</para>
        /// <note type="caution">
        /// <para>Before this operation completes, no write operation can be issued on the given stream.</para>
        /// <para>To complete this operation, either the 'max' bytes are received, or the underlying transport fails.</para>
        /// </note>
        /// </summary>
        /// <param name="minBytes">Minumum amount of bytes to receive before completing an asynchronous transfer.</param>
        /// <param name="maxBytes">Maximum amount of bytes to receive before completing an asynchronous transfer.</param>
        /// <param name="target">Stream to receive data to.</param>
        /// <param name="callback">An optional callback object.</param>
        /// <param name="callbackState">An optional context state.</param>
        /// <returns>An object representing the state of asynchronous operation of receive.</returns>
        /// <see cref="EndReceive"/>
        /// <exception cref="InvalidOperationException">The transport is not connected.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="target" /> is <b>null</b>.</exception>
        /// <exception cref="NotSupportedException"><paramref name="target" /> does not allow writing.</exception>
        /// <exception cref="ObjectDisposedException"><paramref name="target" /> was closed.</exception>
        IAsyncResult BeginReceive(int minBytes, int maxBytes, YaRpcSmartStream target, AsyncCallback callback, object callbackState);

        /// <summary>
        /// <para>Completes the asynchronous receive operation.</para>
        /// </summary>
        /// <param name="asyncResult">An object representing the state of asynchronous operation of receive.</param>
        /// <returns>Total amount of received bytes.</returns>
        /// <see cref="BeginReceive"/>
        /// <exception cref="ArgumentNullException"><paramref name="asyncResult" /> is <b>null</b>.</exception>
        /// <exception cref="ArgumentException">Unknown asynchronous operation, or the operation has been already ended.</exception>
        /// <exception cref="YaRpcTransportException">An underlying transport has been closed.
        /// This exception will be thrown only when an underlying transport enables termination notifications before
        /// any of the underlying physical links fail (TCP sockets cannot detect TCP/IP link failure fast).</exception>
        /// <exception cref="NotSupportedException"><paramref name="target" /> does not support writing.</exception>
        long EndReceive(IAsyncResult asyncResult);

        /// <summary>
        /// <para>Closes the underlying transport, either fairly or instantly.</para>
        /// <para>In general case, this method introduces a deadlock when invoked while there is an active send
        /// or receive calls, in a fair manner (unless the underlying transport finishes the asynchronous work
        /// items on its own, which is a normal case).</para>
        /// </summary>
        /// <param name="fairly">A value indicating whether to close the transport in a fair way, such that
        /// all in-progress asynchronous IO work items are finished first, or immediatelly.</param>
        /// <returns>Indication whether the connection was gracefully closed before timeout expired.
        /// In failure case, the resources might'n be considered as properly released.</returns>
        /// <see cref="State"/>
        /// <exception cref="InvalidOperationException">There's no transport running.</exception>
        bool Close(bool fairly);

        // Listening
        /// <summary>
        /// <para>Starts listening pending SYN segments.</para>
        /// <para>There is at most pre-backlog queue of WSALimbo pending connection requests. Each time the target service
        /// calls accept, the next pending connection becomes an actual 'YaRpcLib.Transports.YaRpcTcpTransport'
        /// object ready to communicate with the associated remote endpoint.</para>
        /// </summary>
        /// <param name="address">Address to listen on (the underlying transport shall reject the call when the address
        /// does not fullfill special requirements for a listening purposes).</param>
        /// <param name="parameters">Optional connection parameters.</param>
        /// <param name="callback">Callback for each new connection.</param>
        /// <param name="callbackState">Optional callback state to be passed on each successful connection estabilished.</param>
        /// <see cref="StopListening"/>
        /// <see cref="State"/>
        /// <exception cref="InvalidOperationException">The transport is not open (i.e., connectionless transport is not bound over specific address).</exception>
        /// <exception cref="ArgumentException">The address argument is passed as a not-knowledgeable structure by any stack of underlying 'YaRpc.Transports'
        /// implementation.</exception>
        void StartListening(string address, IDictionary<string, object> parameters, YaRpcChannelEstabilished callback, object callbackState);

        /// <summary>
        /// <para>Ends listening pending SYN segments.</para>
        /// </summary>
        /// <see cref="StartListening"/>
        /// <see cref="State"/>
        /// <exception cref="InvalidOperationException">The transport is not listening (use per creation of a specific type).</exception>
        void StopListening();
    }
}
