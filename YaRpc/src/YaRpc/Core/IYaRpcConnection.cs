using System;
using System.Collections.Generic;

namespace YaRpc.Core
{
    /// <summary>
    /// <para>
    /// Provides basic types of remote calls.
    /// </para>
    /// </summary>
    public interface IYaRpcConnection : IDisposable
    {
        // Queries
        /// <summary>
        /// <para>
        /// Gets the current state of the connection (either some static value or combination
        /// of 'YaRpcConnectionState' flags).
        /// </para>
        /// </summary>
        /// <see cref="BeginIntialize"/>
        YaRpcConnectionState State { get; }

        // Initializing
        /// <summary>
        /// <para>See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</para>
        /// </summary>
        /// <param name="transport">See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</param>
        /// <param name="parameters">See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</param>
        /// <param name="asyncCallback">See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</param>
        /// <param name="asyncState">See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</param>
        /// <returns>See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</returns>
        /// <see cref="State"/>
        /// <see cref="EndInitialize"/>
        /// <exception cref="ArgumentException">See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</exception>
        IAsyncResult BeginIntialize(YaRpc.Transports.IYaRpcTransport transport, IDictionary<string, object> parameters,
            AsyncCallback asyncCallback, object asyncState);

        /// <summary>
        /// <para>See the 'EndConnect' method of the 'IYaRpcTransport' interface for details.</para>
        /// </summary>
        /// <param name="asyncResult">See the 'EndConnect' method of the 'IYaRpcTransport' interface for details.</param>
        /// <see cref="State"/>
        /// <see cref="BeginIntialize"/>
        /// <exception cref="ArgumentNullException">See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</exception>
        /// <exception cref="ArgumentException">See the 'BeginConnect' method of the 'IYaRpcTransport' interface for details.</exception>
        void EndInitialize(IAsyncResult asyncResult);

        // Miscellaneous
        /// <summary>
        /// Gets a value indicating whether the underlying connection is server or client connection.
        /// </summary>
        bool IsServer { get; }

        /// <summary>
        /// <para>
        /// Gets or sets a user tag for the 'IYaRpcConnection' object. The object is just stored and passed around
        /// in YaRpc infrastructure, without being interpreted in any way.
        /// </para>
        /// </summary>
        /// <exception cref="ObjectDisposedException">Getting or setting the remote connection id, but the object is disposed.</exception>
        object Tag { get; set; }

        // Synchronous call
        /// <summary>
        /// <para>Perfoms remote call with given request and response messages.</para>
        /// </summary>
        /// <param name="call">Remote method call.</param>
        /// <returns>The arguments are modified according to the remote method.</returns>
        /// <exception cref="InvalidOperationException">Remote calls are currently disabled.</exception>
        /// <exception cref="YaRpcException">The remote call raised an exception with negative result code.</exception>
        YaRpcResponse RemoteCall(YaRpcRequest call);

        // Asynchronous call
        /// <summary>
        /// <para>Begins an asynchronous remote call with given request and response messages.</para>
        /// </summary>
        /// <param name="call">Remote method call.</param>
        /// <param name="callback">An optional callback object.</param>
        /// <param name="state">An optional context state.</param>
        /// <returns>An object representing the state of the asynchronous remote call.</returns>
        /// <exception cref="InvalidOperationException">Remote calls are not open, or the per-connection limit of concurrent remote calls is exceeded.</exception>
        /// <exception cref="YaRpcException">The remote call raised an exception with negative result code.
        /// (This exception is thrown when the operation is finished and the results are about to be delivered.)</exception>
        IAsyncResult BeginRemoteCall(YaRpcRequest call, AsyncCallback callback, object state);

        /// <summary>
        /// <para>Ends an asynchronous remote call with given request and response messages.</para>
        /// </summary>
        /// <param name="asyncResult">An object representing the state of asynchronous remote call.</param>
        /// <returns>The arguments are modified according to the remote method.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="asyncResult" /> is <b>null</b>.</exception>
        /// <exception cref="ArgumentException">Unknown asynchronous operation, or the operation has been already ended.</exception>
        YaRpcResponse EndRemoteCall(IAsyncResult asyncResult);

        // Control
        /// <summary>
        /// <para>Resets the specified connection's timeout timer.</para>
        /// </summary>
        void KeepAlive();

        /// <summary>
        /// <para>Pings the remote side and measures time.
        /// This is a synchronous operation, but it does not disrupt the asynchronous remote calls, if any
        /// in progress.</para>
        /// </summary>
        /// <exception cref="InvalidOperationException">The service is not running.</exception>
        /// <exception cref="InvalidOperationException">This type of messages are not allowed to be intervened
        /// by the asynchronous remote calls in progress, and there is at least one active.</exception>
        /// <returns>Elapsed time.</returns>
        TimeSpan Ping();

        // Shutdown procedure
        /// <summary>
        /// <para>Closes the connection, either fairly or instantly. When this operation
        /// returns, there is some magical chance the connection finished gracefully.</para>
        /// <para>In case the connection cannot be gracefully closed in reasonable time,
        /// a time-out will occur and this method will attempt to force the connection down.</para>
        /// </summary>
        /// <param name="fairly">A value indicating whether to close the connection in a fair way, such that
        /// all in-progress remote calls are finished first. The caller may need to wait for a significant amount
        /// of time, when set to true. This operation has effect on the server connection only; it has no
        /// effect on the client connection.</param>
        /// <returns>Indication whether the underlying link was safety closed, or aborted by the time-out.</returns>
        bool Close(bool fairly);

        // Events
        /// <summary>
        /// <para>Raised when the connection is being closed.</para>
        /// <para>Do not call any of YaRpc methods on the current connection from within this event implementation (the connection is about to be close, thus it is not eligible for any actions).</para>
        /// </summary>
        event EventHandler ConnectionClosed;
    }
}
