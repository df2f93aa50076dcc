using System;
using System.Collections.Generic;
using System.Threading;
using YaRpc.Serialization;

namespace YaRpc.Transports
{
    /// <summary>
    /// Base class of YaRpc transports, holding the state common to all of them.
    /// </summary>
    public abstract class YaRpcTransportBase : IYaRpcTransport
    {
        #region Constants

        /// <summary>
        /// States of the transport, the values of <see cref="YaRpcTransportState"/>.
        /// </summary>
        protected const int ST_UNOPENED = (int) YaRpcTransportState.Uninitialized;
        protected const int ST_CONNECTING = (int) YaRpcTransportState.Connecting;
        protected const int ST_ESTABILISHED = (int) YaRpcTransportState.Connected;
        protected const int ST_LISTENING = (int) YaRpcTransportState.Listening;
        protected const int ST_ACCEPTING = (int) YaRpcTransportState.Accepting;
        protected const int ST_CLOSED = (int) YaRpcTransportState.Closed;

        #endregion

        #region Protected fields

        /// <summary>
        /// Current state of the transport (one of the ST_* constants).
        /// </summary>
        protected int _state = ST_UNOPENED;

        /// <summary>
        /// The reason the transport has been closed for.
        /// </summary>
        protected string _closeReason;

        /// <summary>
        /// Whether the transport was accepted from the remote side.
        /// </summary>
        protected bool _isServer;

        /// <summary>
        /// User tag.
        /// </summary>
        protected object _tag;

        #endregion

        /// <inheritdoc/>
        public YaRpcTransportState State
        {
            // _state is an int, not the enum, so the transports can change it with Interlocked
            // operations. The cast back is valid because every ST_* constant is taken from
            // YaRpcTransportState.
            get { return (YaRpcTransportState) _state; }
        }

        /// <inheritdoc/>
        public bool IsServer
        {
            get { return _isServer; }
        }

        /// <inheritdoc/>
        public object Tag
        {
            get { return _tag; }
            // The write goes through Interlocked.Exchange to get a full memory barrier. The getter
            // reads the field directly, so a reader sees either the old tag or the new one.
            set { Interlocked.Exchange(ref _tag, value); }
        }

        /// <inheritdoc/>
        public abstract IAsyncResult BeginConnect(string address, IDictionary<string, object> parameters, AsyncCallback callback, object callbackState);

        /// <inheritdoc/>
        public abstract void EndConnect(IAsyncResult asyncResult);

        /// <inheritdoc/>
        public abstract IAsyncResult BeginSend(YaRpcSmartStream source, AsyncCallback callback, object callbackState);

        /// <inheritdoc/>
        public abstract void EndSend(IAsyncResult asyncResult);

        /// <inheritdoc/>
        public abstract IAsyncResult BeginReceive(int minBytes, int maxBytes, YaRpcSmartStream target, AsyncCallback callback, object callbackState);

        /// <inheritdoc/>
        public abstract long EndReceive(IAsyncResult asyncResult);

        /// <inheritdoc/>
        public abstract bool Close(bool fairly);

        /// <inheritdoc/>
        public abstract void StartListening(string address, IDictionary<string, object> parameters, YaRpcChannelEstabilished callback, object callbackState);

        /// <inheritdoc/>
        public abstract void StopListening();

        /// <summary>
        /// Closes the transport instantly.
        /// </summary>
        public void Dispose()
        {
            // Close(false) takes the abrupt path with no graceful shutdown of the connection. A
            // Dispose after an earlier Close just asks for another close.
            Close(false);
        }
    }
}
