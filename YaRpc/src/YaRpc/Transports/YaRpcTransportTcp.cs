using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using YaRpc.InternalUtils;
using YaRpc.Core;
using YaRpc.Serialization;
using YaRpc.Tools;

namespace YaRpc.Transports
{
    /// <summary>
    /// TCP transport layer implementation.
    /// </summary>
    public class YaRpcTransportTcp : YaRpcTransportBase
    {
        #region Constants

        /// <summary>
        /// Default value of listen backlog parameter which tells to maximize the number of pending
        /// connections - the exact number will be checked by <see cref="Socket.Listen(int)"/> method.
        /// </summary>
        protected const int DEFAULT_LISTEN_BACKLOG = 0x7FFFFFFF;

        /// <summary>
        /// Default value of count of simultaneous asynchronous accepts.
        /// </summary>
        protected const int DEFAULT_SIMULTANEOUS_ACCEPTS = 3;

        /// <summary>
        /// Name of parameter which specifies listen backlog parameter.
        /// </summary>
        protected const string PARAM_NAME_LISTEN_BACKLOG = "backlog";

        /// <summary>
        /// Name of parameter which specifies count of simultaneous asynchronous accepts.
        /// </summary>
        protected const string PARAM_NAME_SIMULTANEOUS_ACCEPTS = "accepts";

        /// <summary>
        /// Name of parameter which specifies default TCP port number to be used when
        /// none is specified within address string.
        /// </summary>
        internal const string PARAM_NAME_DEFAULT_PORT = "default_tcp_port";

        /// <summary>
        /// How long to try firmly to close the socket before falling back to abandoning
        /// any pending data paths. Used when <see cref="Close"/> method is invoked with
        /// fair close attempt.
        /// </summary>
        protected const int SOCKET_CLOSE_TIMEOUT = 300;

        /// <summary>
        /// Prefix of exception message thrown by methods invoked after transport instance
        /// has failed to do it's work.
        /// </summary>
        protected const string TRANSPORT_FAILED_PREFIX = "The transport has failed: ";

        /// <summary>
        /// Size of the buffer used as destination when receiving the data whose
        /// target was unspecified.
        /// </summary>
        protected const int BUFFER_DEV_NULL_SIZE = 16384;

        #endregion

        #region Private segment

        /// <summary>
        /// Underlying network socket.
        /// </summary>
        protected readonly Socket _socket;

        /// <summary>
        /// Reference to the asynchronous callback delegate.
        /// </summary>
        protected AsyncCallback _socketSendCallback;

        /// <summary>
        /// Reference to the asynchronous callback delegate.
        /// </summary>
        protected AsyncCallback _socketAcceptCallback;

        /// <summary>
        /// Reference to the asynchronous callback delegate.
        /// </summary>
        protected AsyncCallback _socketReceieveCallback;

        /// <summary>
        /// Original callback to be invoked when new remote peer is accepted.
        /// </summary>
        protected YaRpcChannelEstabilished _channelEstabilishedUserCallback;

        /// <summary>
        /// State argument passed to real user callback (see <see cref="_channelEstabilishedUserCallback"/>).
        /// </summary>
        protected object _channelEstabilishedUserCallbackState;

        /// <summary>
        /// Time (ticks) of last socket action.
        /// </summary>
        protected long _lastSocketActionTicks;

        /// <summary>
        /// Transport's inner information which is being reflected in logs. Consists of local
        /// socket endpoint and remote socket endpoint.
        /// </summary>
        protected string _toStringInfo;

        /// <summary>
        /// Buffer used as target of <see cref="BeginReceive"/> operation(s) when
        /// total length of the data is unknown (assumed when target is null). This
        /// way, data are being read in few chunk-based operations and finally ignored
        /// rather than single one-pass operation.
        /// </summary>
        protected static byte[] _bufferDevNull = null;

        /// <summary>
        /// Maximal value of bytes being read from socket available for reading in whole.
        /// </summary>
        protected int _maxSocketAvailableBytes = 8192;

        /// <summary>
        /// Based on local instance configuration <see cref="MaxSocketReceiveBytes"/>.
        /// </summary>
        protected int _maxSocketReceiveBytes = 128 * 1024;

        /// <summary>
        /// Parameters given to StartListening call.
        /// </summary>
        private IDictionary<string,object> _listenParameters;

        #endregion

        #region Construction segment

        /// <summary>
        /// Proxy constructor.
        /// </summary>
        /// <remarks>
        /// Call to this method is equal to call to constructor
        /// with all-null values.
        /// </remarks>
        public YaRpcTransportTcp() : this(null)
        {
        }

        /// <summary>
        /// Proxy constructor called for passive transports (accepted connections).
        /// </summary>
        /// <param name="socket">
        /// Underlying network socket.
        /// </param>
        protected YaRpcTransportTcp(Socket socket)
        {
            // A null socket creates a new IPv4 TCP socket, so such an instance connects or listens
            // only on IPv4 addresses. Accepted connections pass the socket from EndAccept.
            if (socket == null)
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                    ProtocolType.Tcp);
            else _socket = socket;
        }

        #endregion

        /// <summary>
        /// Getter/setter of the size of the buffer passed to <see cref="SocketBeginReceive"/>
        /// method.
        /// </summary>
        /// <remarks>
        /// Default value: 128KB.
        /// </remarks>
        public int MaxSocketReceiveBytes
        {
            get
            {
                return _maxSocketReceiveBytes;
            }
            set
            {
                // Zero or negative would make each asynchronous receive request no bytes.
                if (value <= 0)
                    throw new ArgumentException("MaxSocketReceiveBytes must be greater than zero.");
                Interlocked.Exchange(ref _maxSocketReceiveBytes, value);
            }
        }

        /// <summary>
        /// Time of last socket action.
        /// </summary>
        public DateTime LastSocketAction
        {
            get
            {
                // The ticks come from DateTime.Now, so this is local time. Before any socket
                // action it is DateTime.MinValue.
                return new DateTime(_lastSocketActionTicks);
            }
        }

        /// <summary>
        /// Human-readable name of the transport (for logging purposes).
        /// </summary>
        public override string ToString()
        {
            // The info is read once so the null check and the concatenation see the same value.
            string toStringInfo = _toStringInfo;
            if (toStringInfo != null)
                return "TCP[" + ((YaRpcTransportState) _state).ToString() + " " + toStringInfo + "]";
            else return "TCP[" + ((YaRpcTransportState) _state).ToString() + "]";
        }

        #region Private methods and properties for establish a link and state monitoring

        /// <summary>
        /// Get port number from the settings assuming that the port number was not
        /// specified in the address.
        /// </summary>
        /// <param name="address">Original address the port number was not found in.</param>
        /// <param name="parameters">Parameters dictionary where to search in.</param>
        /// <returns>Default port as found in the settings.</returns>
        private int GetPortFromConfiguration(string address, IDictionary<string,object> parameters)
        {
            object portObject = null;
            if (parameters != null)
                parameters.TryGetValue(PARAM_NAME_DEFAULT_PORT, out portObject);

            if (portObject == null)
                throw new ArgumentException("The port number was specified neither "
                        + "in address nor in the configuration parameters (address '" + address + "').", "address");

            int port = YaRpc.InternalUtils.Utils.ConvertParamToInt32(portObject, PARAM_NAME_DEFAULT_PORT, false);
            if (Log.Enabled) Log.Event("No port specified in the address, using the default port ({0})", port);

            return port;
        }

        #endregion

        #region Socket wrapper methods and properties

        /// <remarks>
        /// This is a wrapper method for calling asynchronous socket 'send' method
        /// allowing to derive the class for own needs.
        /// </remarks>
        protected virtual void SocketBeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            _socket.BeginSend(buffer, offset, size, SocketFlags.None, callback, state);
        }

        /// <remarks>
        /// This is a wrapper method for calling asynchronous socket 'send' method
        /// allowing to derive the class for own needs.
        /// </remarks>
        protected virtual void SocketBeginSend(IList<ArraySegment<byte>> buffers, AsyncCallback callback, object state)
        {
            _socket.BeginSend(buffers, SocketFlags.None, callback, state);
        }

        /// <remarks>
        /// This is a wrapper method for calling asynchronous socket 'send' method
        /// allowing to derive the class for own needs.
        /// </remarks>
        protected virtual int SocketEndSend(IAsyncResult asyncResult)
        {
            return _socket.EndSend(asyncResult);
        }

        /// <remarks>
        /// This is a wrapper method for calling asynchronous socket 'receive' method
        /// allowing to derive the class for own needs.
        /// </remarks>
        protected virtual IAsyncResult SocketBeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return _socket.BeginReceive(buffer, offset, size, SocketFlags.None, callback, state);
        }

        /// <remarks>
        /// This is a wrapper method for calling asynchronous socket 'receive' method
        /// allowing to derive the class for own needs.
        /// </remarks>
        protected virtual int SocketEndReceive(IAsyncResult asyncResult)
        {
            return _socket.EndReceive(asyncResult);
        }

        /// <remarks>
        /// This is a wrapper method for accessing socket property allowing
        /// to derive the class for own needs.
        /// </remarks>
        protected virtual int SocketGetAvailable()
        {
            return _socket.Available;
        }

        /// <remarks>
        /// This is a wrapper method for calling socket method allowing
        /// to derive the class for own needs.
        /// </remarks>
        protected virtual int SocketReceive(byte[] buffer, int offset, int size)
        {
            return _socket.Receive(buffer, offset, size, SocketFlags.None);
        }

        #endregion

        #region Async operation - Connect

        /// <summary>
        /// Single instance of this class is created for each async socket operation,
        /// holding the data accross internal callbacks.
        /// </summary>
        protected class MyAsyncResult : YaRpcAsyncResult
        {
            public MyAsyncResult(AsyncCallback asyncCallback, object asyncState)
                : base(asyncCallback, asyncState, null)
            {
            }

            /// <summary>
            /// Port number connection is about to be established to.
            /// </summary>
            public int Port;

            /// <summary>
            /// IP addresses returned by <see cref="Dns.BeginGetHostAddresses"/> - may be empty if 
            /// hostname is IP address itself or was not DNS-resolved yet.
            /// </summary>
            public IPAddress[] IPAddresses;

            /// <summary>
            /// Hostname or IP address string.
            /// </summary>
            public string Hostname;

            /// <summary>
            /// Parameters dictionary - keys and values. For future compatibility.
            /// </summary>
            public IDictionary<string,object> Parameters;
        }

        /// <inheritdoc/>
        /// <remarks>
        /// The implementation does support resolving the remote host using DNS. In such case
        /// part of the logic will be performed asynchronously in thread pool, while part will be
        /// done synchronously within this method.
        /// </remarks>
        public override IAsyncResult BeginConnect(string address, IDictionary<string,object> parameters,
                AsyncCallback callback, object callbackState)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.BeginConnect", "this={0}, address={1}, "
                    + "parameters={2}, callback={3}, callbackState={4}", this, address,
                    parameters, callback, callbackState);
            // Once operationStarted is true, a socket operation may be outstanding, so a failure
            // closes the transport. Before that, a failure only returns the state to ST_UNOPENED,
            // and BeginConnect may be called again.
            bool operationStarted = false;
            try
            {
                if (address == null)
                    throw new ArgumentNullException("address");

                //== Parse hostname and port number
                string scheme, hostname, relativeUri, query, fragment;
                int port;
                if (!Utils.ParseUrl(address, out scheme, out hostname, out port, out relativeUri,
                        out query, out fragment))
                    throw new ArgumentException("Cannot parse the remote host address ('" + address + "').", "address");

                // A negative port means the address carried none, so the configured default is
                // used. The range check below covers both sources, and port 0 passes it.
                if (port < 0)
                    port = GetPortFromConfiguration(address, parameters);
                if (port < 0 || port > IPEndPoint.MaxPort)
                    throw new ArgumentException("The port number must be in range 0-65535 (address '" + address + "', port '" +
                            port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "').");
 
                //== Check internal state [LOCKING]
                int oldState = Interlocked.CompareExchange(ref _state, ST_CONNECTING, ST_UNOPENED);
                // The CompareExchange above claims the transport atomically. Of two concurrent
                // BeginConnect calls only one proceeds; the other sees ST_CONNECTING and gets
                // InvalidOperationException.
                if (oldState == ST_CLOSED)
                {
                    throw new YaRpcTransportClosedException(_closeReason);
                }
                else if (oldState != ST_UNOPENED)
                {
                    throw new InvalidOperationException("BeginConnect method cannot be called in '" + ((YaRpcTransportState) oldState).ToString()
                            + "'.");
                }

                //== Instantiate MyAsyncResult structure
                MyAsyncResult myAsyncResult = new MyAsyncResult(callback, callbackState);
                myAsyncResult.Parameters = parameters;
                myAsyncResult.Hostname = hostname;
                myAsyncResult.Port = port;

                //== If hostname is IP address, initiate connection - else call DNS resolve [FINISHED]
                IPAddress ipAddress;
                if (IPAddress.TryParse(hostname, out ipAddress))
                {
                    if (Log.Enabled) Log.Event("Hostname is an IP address ({0}), connecting immediately", hostname);

                    operationStarted = true;
                    // "???" stands for the local endpoint, which is not known until the connect
                    // completes. ConnectionFinish replaces the whole string.
                    Interlocked.Exchange(ref _toStringInfo, "??? -> " + hostname + ":" +
                            port.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    myAsyncResult.IPAddresses = new IPAddress[] { ipAddress };
                    // Ticks are kept in a long so Interlocked.Exchange can store them atomically.
                    Interlocked.Exchange(ref _lastSocketActionTicks, DateTime.Now.Ticks);
                    _socket.BeginConnect(ipAddress, myAsyncResult.Port, SocketConnectCallback, myAsyncResult);
                }
                else
                {
                    if (Log.Enabled) Log.Event("Resolving hostname using DNS ({0})...", hostname);
                    // The DNS path leaves operationStarted false. Until DnsResolveCallback starts
                    // the connect, a failure only returns the state to ST_UNOPENED.
                    Dns.BeginGetHostAddresses(hostname, DnsResolveCallback, myAsyncResult);
                }
       
                return myAsyncResult;
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);

                if (operationStarted)
                {
                    string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                    InternalClose(false, errorText);
                    exc = new YaRpcTransportClosedException(exc, errorText);
                }
                else
                {
                    // The state is reset only if it is still ST_CONNECTING. A Close that ran
                    // meanwhile leaves it ST_CLOSED.
                    Interlocked.CompareExchange(ref _state, ST_UNOPENED, ST_CONNECTING);
                }
                throw exc;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.BeginConnect");
            }
        }

        /// <summary>
        /// <see cref="Dns.BeginGetHostAddresses"/> helper callback.
        /// </summary>
        protected virtual void DnsResolveCallback(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.DnsResolveCallback", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);
            bool operationStarted = false;
            MyAsyncResult myAsyncResult = null;
            try
            {
                myAsyncResult = (MyAsyncResult) asyncResult.AsyncState;
                myAsyncResult.TrackSynchronousCompletion(asyncResult.CompletedSynchronously);
                // The transport may have been closed while resolution was pending. The closed
                // exception then reaches the caller's callback through Failed.
                if (_state == ST_CLOSED)
                {
                    throw new YaRpcTransportClosedException(_closeReason);
                }

                myAsyncResult.IPAddresses = Dns.EndGetHostAddresses(asyncResult);
                if (myAsyncResult.IPAddresses.Length == 0)
                    throw new ArgumentException("Cannot resolve the host name '" +
                            myAsyncResult.Hostname + "'.", "address");

                StringBuilder hostnameText = new StringBuilder(50);
                hostnameText.Append("??? -> ");
                hostnameText.Append(myAsyncResult.Hostname);
                hostnameText.Append('(');
                foreach (IPAddress ipAddress in myAsyncResult.IPAddresses)
                {
                    hostnameText.Append(ipAddress.ToString());
                    hostnameText.Append(',');
                }
                hostnameText.Length -= 1;
                hostnameText.Append("):");
                hostnameText.Append(myAsyncResult.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));

                operationStarted = true;
                Interlocked.Exchange(ref _toStringInfo, hostnameText.ToString());
                Interlocked.Exchange(ref _lastSocketActionTicks, DateTime.Now.Ticks);
                _socket.BeginConnect(myAsyncResult.IPAddresses, myAsyncResult.Port,
                        SocketConnectCallback, myAsyncResult);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("Exception occured (will be delegated to user callback): {0}", exc);

                if (operationStarted)
                {
                    string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                    InternalClose(false, errorText);
                    exc = new YaRpcTransportClosedException(exc, errorText);
                }
                else
                {
                    Interlocked.CompareExchange(ref _state, ST_UNOPENED, ST_CONNECTING);
                }
                // Without a result object, which happens only when the cast failed, there is no
                // callback to notify, so the exception propagates on the DNS callback thread.
                if (myAsyncResult != null)
                    myAsyncResult.Failed(exc);
                else throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.DnsResolveCallback");
            }
        }

        /// <summary>
        /// Helper callback for <see cref="Socket.BeginConnect(IPAddress[], int, AsyncCallback, object)"/>
        /// method (invoked when connection is established or failed).
        /// </summary>
        protected virtual void SocketConnectCallback(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.SocketConnectCallback", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);
            MyAsyncResult myAsyncResult = null;
            try
            {
                myAsyncResult = (MyAsyncResult) asyncResult.AsyncState;
                myAsyncResult.TrackSynchronousCompletion(asyncResult.CompletedSynchronously);
                try
                {
                    _socket.EndConnect(asyncResult);
                }
                catch (SocketException exc)
                {
                    // OperationAborted while the state is still ST_CONNECTING is taken as
                    // cancellation of the I/O when its issuing thread ended. The connect is
                    // reissued with the same result object, so the caller's callback still fires
                    // once. After a Close the state is ST_CLOSED and the abort is reported as a
                    // failure.
                    if (exc.SocketErrorCode == SocketError.OperationAborted && _state == ST_CONNECTING)
                    {
                        if (Log.Enabled) Log.Event("Oops, the thread which initiated the connection "
                                    + "has terminated, reinitiating connect.");
                        Interlocked.Exchange(ref _lastSocketActionTicks, DateTime.Now.Ticks);
                        _socket.BeginConnect(myAsyncResult.IPAddresses,
                                myAsyncResult.Port, SocketConnectCallback, myAsyncResult);
                        return;
                    }
                    else throw;
                }
                ConnectionFinish(myAsyncResult);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("Exception occured (will be delegated to user callback): {0}", exc);
                string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                // Any connect failure closes the transport instead of returning it to ST_UNOPENED,
                // so a later BeginConnect on this instance throws YaRpcTransportClosedException.
                InternalClose(false, errorText);
                if (myAsyncResult != null)
                    myAsyncResult.Failed(new YaRpcTransportClosedException(exc, errorText));
                else throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.SocketConnectCallback");
            }
        }

        /// <summary>
        /// Configures internals of the instance to represent new transport
        /// which has just been finished to be estabilished.
        /// </summary>
        protected virtual void ConnectionFinish(MyAsyncResult mainAsyncResult)
        {
            // The switch to ST_ESTABILISHED is conditional, so a Close that races with connect
            // completion wins. The caller then gets the close reason rather than a connected
            // transport.
            int oldState = Interlocked.CompareExchange(ref _state, ST_ESTABILISHED, ST_CONNECTING);
            if (oldState == ST_CLOSED)
            {
                throw new YaRpcTransportClosedException(_closeReason);
            }
            else if (oldState != ST_CONNECTING)
            {
                throw new InvalidOperationException("State of transport changed unexpectedly to '" + ((YaRpcTransportState) oldState).ToString()
                        + "'.");
            }

            // Both endpoints are known only once the socket is connected.
            Interlocked.Exchange(ref _toStringInfo, _socket.LocalEndPoint.ToString() + " -> " + _socket.RemoteEndPoint.ToString());

            // Completed runs last, so the user's callback observes the established state and the
            // final endpoint text.
            mainAsyncResult.Completed();
        }

        /// <inheritdoc/>
        public override void EndConnect(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.EndConnect", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);

            try
            {
                YaRpcAsyncResult.GetFrom(asyncResult).End();
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.EndConnect");
            }
        }

        #endregion

        #region Async operation - Send

        /// <inheritdoc/>
        public override IAsyncResult BeginSend(YaRpcSmartStream source, AsyncCallback callback,
                object callbackState)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.BeginSend", "this={0}, "
                    + "source={1}, callback={2}, callbackState={3}", this, source,
                    callback, callbackState);
            bool operationStarted = false;
            try
            {
                if (source == null)
                    throw new ArgumentNullException("source");

                int oldState = _state;
                if (oldState == ST_CLOSED)
                {
                    throw new YaRpcTransportClosedException(_closeReason);
                }
                else if (oldState != ST_ESTABILISHED)
                {
                    throw new InvalidOperationException("BeginSend method cannot be called in '" + ((YaRpcTransportState) oldState).ToString()
                        + "' state.");
                }

                YaRpcAsyncResult asyncResult = new YaRpcAsyncResult(callback, callbackState,
                        source);
                long count = source.Length;
                // An empty stream completes without touching the socket or updating
                // LastSocketAction.
                if (count == 0)
                {
                    if (Log.Enabled) Log.Event("The stream is empty...");
                    asyncResult.Completed();
                    return asyncResult;
                }
                // The delegate is cached so each send does not allocate one. Threads racing here
                // only create equivalent delegates.
                if (_socketSendCallback == null)
                    Interlocked.Exchange(ref _socketSendCallback, new AsyncCallback(SocketSendCallback));

                Interlocked.Exchange(ref _lastSocketActionTicks, DateTime.Now.Ticks);

                // One buffer is sent with the array overload from offset 0 for Length bytes.
                // Several buffers go out as one gather send.
                if (source.BuffersCount == 1)
                {
                    operationStarted = true;
                    SocketBeginSend(source.GetFirstBuffer(), 0, (int) count,
                            _socketSendCallback, asyncResult);
                }
                else
                {
                    operationStarted = true;
                    IList<ArraySegment<byte>> buffers = source.GetArraySegments();
                    SocketBeginSend(buffers, _socketSendCallback, asyncResult);
                }

                return asyncResult;
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                if (operationStarted)
                {
                    string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                    InternalClose(false, errorText);
                    throw new YaRpcTransportClosedException(exc, errorText);
                }
                else throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.BeginSend");
            }
        }

        /// <summary>
        /// Helper callback for <see cref="SocketBeginSend(byte[], int, int, AsyncCallback, object)"/>
        /// and <see cref="SocketBeginSend(IList{ArraySegment{byte}}, AsyncCallback, object)"/>
        /// methods (invoked when sending finishes).
        /// </summary>
        protected virtual void SocketSendCallback(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.SocketSendCallback", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);
            YaRpcAsyncResult realAsyncResult = null;
            try
            {
                realAsyncResult = (YaRpcAsyncResult) asyncResult.AsyncState;
                realAsyncResult.TrackSynchronousCompletion(asyncResult.CompletedSynchronously);
                YaRpcSmartStream source = (YaRpcSmartStream) realAsyncResult.Tag;
                int bytesSent;
                
                try
                {
                    bytesSent = SocketEndSend(asyncResult);
                }
                catch (Exception exc)
                {
                    // Aborted sends are retried only while the transport is still established. The
                    // retry sends the whole stream again from the start with the same result
                    // object.
                    if (_state == ST_ESTABILISHED && ((exc is SocketException
                                && ((SocketException) exc).SocketErrorCode == SocketError.OperationAborted)
                            || (exc is System.IO.IOException && exc.InnerException is SocketException
                                && ((SocketException) exc.InnerException).SocketErrorCode == SocketError.OperationAborted)))
                    {
                        if (Log.Enabled) Log.Event("Oops, the thread which initiated the send "
                                    + "has terminated, reinitiating send.");
                        if (source.BuffersCount == 1)
                            SocketBeginSend(source.GetFirstBuffer(), 0, (int) source.Length,
                                    _socketSendCallback, realAsyncResult);
                        else
                            SocketBeginSend(source.GetArraySegments(), _socketSendCallback, realAsyncResult);
                        return;
                    }
                    throw;
                }
                // A partial send is not continued. Any count other than the full length fails the
                // operation and closes the transport.
                if (bytesSent >= 0 && source.Length != bytesSent)
                    throw new YaRpcException("Not all data has been sent to the socket " +
                            "({0} bytes sent of total {1}).", bytesSent, source.Length);
                realAsyncResult.Completed();
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("Exception occured (will be delegated to user callback): {0}", exc);
                string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                InternalClose(false, errorText);
                if (realAsyncResult != null)
                    realAsyncResult.Failed(new YaRpcTransportClosedException(exc, errorText));
                else throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.SocketSendCallback");
            }
        }

        /// <inheritdoc/>
        public override void EndSend(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.EndSend", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);

            try
            {
                YaRpcAsyncResult.GetFrom(asyncResult).End();
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.EndSend");
            }
        }

        #endregion

        #region Async operation - Receive

        /// <summary>
        /// Internal object used by Receive begin/continue/callback/end methods.
        /// </summary>
        protected class SocketReceiveState
        {
            /// <summary>
            /// Minimal number of bytes to receive.
            /// </summary>
            public int MinBytes;

            /// <summary>
            /// Maximal number of bytes to receive.
            /// </summary>
            public int MaxBytes;

            /// <summary>
            /// Where to save result of the receive operation.
            /// </summary>
            public YaRpcSmartStream Target;

            /// <summary>
            /// Total bytes already received in previous attempt(s).
            /// </summary>
            public int BytesAlreadyReceived;

            /// <summary>
            /// <see cref="YaRpcAsyncResult"/> of the receive operation. Used only internally.
            /// </summary>
            internal YaRpcAsyncResult AsyncResult;

            public override string ToString()
            {
                return string.Format("SocketReceiveState[MinBytes={0}, MaxBytes={1}, BytesAlreadyReceived={2}, Target={3}]",
                        MinBytes, MaxBytes, BytesAlreadyReceived, Target);
            }
        }

        /// <inheritdoc/>
        public override IAsyncResult BeginReceive(int minBytes, int maxBytes,
                YaRpcSmartStream target, AsyncCallback callback, object callbackState)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.BeginReceive", "this={0}, minBytes={1}, "
                    + "maxBytes={2}, target={3}, callback={4}, callbackState={5}",
                    this, minBytes, maxBytes, target, callback, callbackState);
            try
            {
                // Accepted ranges: 0 <= minBytes <= maxBytes and maxBytes > 0. minBytes 0 lets the
                // receive complete with nothing when no data is waiting.
                if (minBytes < 0)
                    throw new ArgumentException("Minimum number of bytes to receive must be greater than or equal to zero.", "minBytes");
                if (maxBytes <= 0)
                    throw new ArgumentException("Maximum number of bytes to receive must be greater than zero.", "maxBytes");
                if (minBytes > maxBytes)
                    throw new ArgumentException("Minimum number of bytes to receive must be less than or equal to maximum.");
                // With no target the data goes to the discard buffer, so differing bounds drop an
                // unpredictable number of bytes.
                if (Log.Enabled && target == null && minBytes != maxBytes)
                    Log.Event("WARNING: received data is to be ignored, but minBytes != maxBytes !!!");

                YaRpcAsyncResult asyncResult = new YaRpcAsyncResult(callback, callbackState);
                SocketReceiveState state = new SocketReceiveState();
                state.MinBytes = minBytes;
                state.MaxBytes = maxBytes;
                state.Target = target;
                state.AsyncResult = asyncResult;
                // The state travels in Tag so the callback and EndReceive can recover it from the
                // IAsyncResult alone.
                asyncResult.Tag = state;

                int oldState = _state;
                if (oldState == ST_CLOSED)
                {
                    throw new YaRpcTransportClosedException(_closeReason);
                }
                else if (oldState != ST_ESTABILISHED)
                {
                    throw new InvalidOperationException("BeginReceive method cannot be called in '" + ((YaRpcTransportState) oldState).ToString()
                        + "' state.");
                }
                if (_socketReceieveCallback == null)
                    Interlocked.Exchange(ref _socketReceieveCallback, new AsyncCallback(SocketReceieveCallback));

                // This may complete synchronously when enough data is already waiting; otherwise
                // it issues an asynchronous receive and returns.
                ContinueReceive(state);
                return asyncResult;
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.BeginReceive");
            }
        }

        /// <summary>
        /// Helper method for asynchronous begin/continue/callback receive logic.
        /// </summary>
        protected void ContinueReceive(SocketReceiveState state)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.ContinueReceive", "this={0}, "
                    + "state={1}", this, state);
            try
            {
                YaRpcSmartStream target = state.Target;
                // Example: MinBytes 100 and MaxBytes 500 with 40 already received gives 60 still
                // required and 460 still allowed. minBytesLeft goes to zero or below once MinBytes
                // has been reached.
                int minBytesLeft = state.MinBytes - state.BytesAlreadyReceived;
                int maxBytesLeft = state.MaxBytes - state.BytesAlreadyReceived;

                if (maxBytesLeft == 0)
                {
                    if (Log.Enabled) Log.Event("Maximum bytes received, finishing...");
                }
                else
                {
                    int bytesAvailable = 0;
                    // Socket.Available is queried only when the remaining minimum is at most
                    // _maxSocketAvailableBytes. Above that, bytesAvailable stays 0 and the
                    // asynchronous branch is taken. Example: with the 8192 default, 10000 bytes
                    // still required skips the query.
                    if (minBytesLeft <= _maxSocketAvailableBytes)
                    {
                        bytesAvailable = SocketGetAvailable();
                        if (Log.Enabled) Log.Event("Bytes available on the socket: {0}", bytesAvailable);
                    }
                    // The operation finishes once the minimum is met and nothing more is waiting.
                    // Data already waiting is taken in one synchronous Receive, up to the
                    // remaining maximum, before completing.
                    if (minBytesLeft <= 0 && bytesAvailable == 0)
                    {
                        if (Log.Enabled) Log.Event("Minimum bytes received and no more data " +
                                "available on the socket, finishing...");
                    }
                    else
                    {
                        //== Either enough data is available or at least single operation will be issued
                        byte[] buffer;
                        int writeOffset;
                        int bufferSize;

                        if (target != null)
                        {
                            buffer = target.Write_GetBlock(out writeOffset, out bufferSize);
                        }
                        else
                        {
                            // The discard buffer is static, shared by all instances and created on
                            // first use. Its contents are only overwritten, never read.
                            if (_bufferDevNull == null)
                                Interlocked.Exchange(ref _bufferDevNull, new byte[BUFFER_DEV_NULL_SIZE]);
                            buffer = _bufferDevNull;
                            writeOffset = 0;
                            bufferSize = _bufferDevNull.Length;
                        }

                        // The synchronous path is taken only when the whole remaining minimum is
                        // waiting on the socket and fits in the current block, so one Receive
                        // completes the operation without another round. Example: 60 still
                        // required, 300 available, a 4096-byte block and 460 still allowed
                        // receives 300 bytes. A minimum already met always lands here.
                        if (minBytesLeft <= bytesAvailable && minBytesLeft <= bufferSize)
                        {
                            //== All required bytes are available on socket and we are able to store them
                            int len = bufferSize;
                            if (len > bytesAvailable) len = bytesAvailable;
                            if (len > maxBytesLeft) len = maxBytesLeft;
                            if (Log.Enabled) Log.Event("Synchronously receiving available bytes: "
                                    + "BufferOffset={0}, Bytes={1}, BufferSize={2}, BytesAvailable={3}", writeOffset,
                                    len, buffer.Length, bytesAvailable);
                            int bytesReceived = SocketReceive(buffer, writeOffset, len);
                            // This commits the bytes written into the block from Write_GetBlock.
                            // The discard buffer needs no commit.
                            if (target != null) target.Write_FinalizeBlockInternal(bytesReceived);
                            state.BytesAlreadyReceived += bytesReceived;
                        }
                        else
                        {
                            //== Either available data count is not greater than minBytes or the receive buffer is too small
                            int len = bufferSize;
                            // Here minBytesLeft is always positive, because a met minimum takes
                            // the synchronous path above. The request is capped by the remaining
                            // minimum, the block size and MaxSocketReceiveBytes, and each callback
                            // re-enters ContinueReceive until the minimum is met. Example: 60
                            // required with a 4096-byte block requests 60.
                            if (len > minBytesLeft) len = minBytesLeft;
                            int maxReceive = MaxSocketReceiveBytes;    //To have atomic operation on data
                            if (len > maxReceive) len = maxReceive;
                            if (Log.Enabled) Log.Event("Begining asynchronously receive next data: "
                                    + "BufferOffset={0}, Bytes={1}, BufferSize={2}", writeOffset, len, buffer.Length);
                            Interlocked.Exchange(ref _lastSocketActionTicks, DateTime.Now.Ticks);
                            SocketBeginReceive(buffer, writeOffset, len, _socketReceieveCallback,
                                    state.AsyncResult);
                            //== Waiting for the next asynchronous ContinueReceive round
                            return;
                        }
                    }
                }

                // Write_Flush runs once per operation, after the last block, on both the
                // synchronous and asynchronous completion paths.
                if (target != null)
                    target.Write_Flush();
                state.AsyncResult.Completed();
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                // ContinueReceive rethrows instead of failing the result. From BeginReceive the
                // caller gets the exception directly. From SocketReceieveCallback the outer catch
                // passes it on unwrapped, because it is already a YaRpcTransportClosedException.
                string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                InternalClose(false, errorText);
                throw new YaRpcTransportClosedException(exc, errorText);
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.ContinueReceive");
            }
        }

        /// <summary>
        /// Helper callback for <see cref="ContinueReceive"/> asynchronous part.
        /// </summary>
        protected virtual void SocketReceieveCallback(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.SocketReceieveCallback", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);
            YaRpcAsyncResult realAsyncResult = null;
            try
            {
                realAsyncResult = (YaRpcAsyncResult) asyncResult.AsyncState;
                realAsyncResult.TrackSynchronousCompletion(asyncResult.CompletedSynchronously);
                SocketReceiveState state = (SocketReceiveState) realAsyncResult.Tag;

                int bytesReceived;
                try
                {
                    bytesReceived = SocketEndReceive(asyncResult);
                }
                catch (Exception exc)
                {
                    // The retry re-enters ContinueReceive, which recomputes the remaining counts
                    // from BytesAlreadyReceived, so nothing is counted twice.
                    if (_state == ST_ESTABILISHED && ((exc is SocketException
                            && ((SocketException) exc).SocketErrorCode == SocketError.OperationAborted)
                            || (exc is System.IO.IOException && exc.InnerException is SocketException
                            && ((SocketException) exc.InnerException).SocketErrorCode == SocketError.OperationAborted)))
                    {
                        if (Log.Enabled) Log.Event("Oops, the thread which initiated the receive "
                                + "has terminated, reinitiating receive.");
                        ContinueReceive(state);
                        return;
                    }
                    throw;
                }

                // On a stream socket a zero-byte completion means the peer shut down its sending
                // side. This is reached only while the minimum is still unmet, so the operation
                // fails rather than returning a short count.
                if (bytesReceived == 0)
                {
                    if (Log.Enabled) Log.Event("Received 0 bytes - socket has been closed by remote side.");
                    //== Remote side has shut down socket
                    string errorText = "Transport has been closed by the remote host";
                    InternalClose(false, errorText);
                    realAsyncResult.Failed(new YaRpcTransportClosedException(errorText));
                    return;
                }
                if (Log.Enabled) Log.Event("Received {0} bytes", bytesReceived);
                // The count is updated before the next round so ContinueReceive sees the new
                // remaining counts.
                state.BytesAlreadyReceived += bytesReceived;

                if (state.Target != null)
                {
                    state.Target.Write_FinalizeBlockInternal(bytesReceived);
                }

                ContinueReceive(state);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("Exception occured (will be delegated to user callback): {0}", exc);
                string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                InternalClose(false, errorText);
                if (realAsyncResult != null)
                    realAsyncResult.Failed((exc is YaRpcTransportClosedException) ? exc : new YaRpcTransportClosedException(exc, errorText));
                else throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.SocketReceieveCallback");
            }
        }

        /// <inheritdoc/>
        public override long EndReceive(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.EndReceive", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);

            try
            {
                YaRpcAsyncResult realAsyncResult = YaRpcAsyncResult.GetFrom(asyncResult);
                SocketReceiveState state = (SocketReceiveState) realAsyncResult.Tag;
                realAsyncResult.End();
                if (Log.Enabled) Log.Event("Receive operation finished: {0}", state);
                // This is the total over all rounds. It can exceed MinBytes but never MaxBytes,
                // since every request is capped by the remaining maximum.
                return state.BytesAlreadyReceived;
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.EndReceive");
            }
        }

        #endregion

        #region Closing TCP connection (inter-peer link)

        /// <inheritdoc/>
        public override bool Close(bool fairly)
        {
            return InternalClose(fairly, "The transport has been closed by the user.");
        }

        /// <inheritdoc cref="Close"/>
        /// <param name="reason">
        /// An exception text reason of closure. 
        /// </param>
        protected internal bool InternalClose(bool fairly, string reason)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.InternalClose", "this={0}, fairly={1}, reason={2}", this, fairly, reason);
            try
            {
                if (reason == null)
                    reason = "Transport has been closed for an unknown reason.";
                // Only the first reason is kept, so the close that a failure triggers does not
                // overwrite an earlier, more specific reason. It is set before _state becomes
                // ST_CLOSED, so any thread that sees the closed state also finds a reason to
                // report.
                Interlocked.CompareExchange(ref _closeReason, reason, null);
                // Exchange rather than CompareExchange: closing wins over every other state. Only
                // the caller that moves the state out of a non-closed value goes on to close the
                // socket, so the socket is closed once and later calls return false.
                int oldState = Interlocked.Exchange(ref _state, ST_CLOSED);
                if (oldState == ST_CLOSED)
                {
                    if (Log.Enabled) Log.Event("Transport is already closed...");
                    return false;
                }

                // An unopened socket has no connection to shut down, so it is closed directly.
                if (fairly && oldState != ST_UNOPENED)
                {
                    try
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                        // For Socket.Close(int) the timeout is in seconds, so queued data gets up
                        // to SOCKET_CLOSE_TIMEOUT seconds to be sent.
                        _socket.Close(SOCKET_CLOSE_TIMEOUT);
                    }
                    catch (Exception exc)
                    {
                        if (Log.Enabled) Log.Event("Exception occured while trying to close connection fairly "
                                    + "(will be ignored): {0}", exc);
                        _socket.Close();
                    }
                }
                else _socket.Close();
                
                return true;
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("Exception occured (will be ignored): {0}", exc);
                // InternalClose never throws. It reports true because the state has already become
                // ST_CLOSED.
                return true;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.InternalClose");
            }
        }

        #endregion

        #region Async operation - StartListening
        //=== Callback invoked by asynchronous operaion performed in StartListening

        /// <inheritdoc/>
        /// <remarks>
        /// On return from this method, the listening has started - operation is
        /// synchronous (non-blocking).
        /// </remarks>
        public override void StartListening(string address,
                IDictionary<string,object> parameters, YaRpcChannelEstabilished callback,
                object callbackState)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.StartListening", "this={0}, "
                    + "address={1}, parameters={2}, callback={3}, callbackState={4}", this,
                    address, parameters, callback, callbackState);
            bool operationStarted = false;
            try
            {
                //== Check function arguments
                if (address == null)
                    throw new ArgumentNullException("address");
                string scheme, hostname, relativeUri, query, fragment;
                int port;
                if (!Utils.ParseUrl(address, out scheme, out hostname, out port,
                        out relativeUri, out query, out fragment))
                    throw new ArgumentException("Cannot parse the address ('" + address + "').");
                if (port < 0)
                    port = GetPortFromConfiguration(address, parameters);
                IPAddress ipAddress;
                if (!IPAddress.TryParse(hostname, out ipAddress))
                    throw new ArgumentException("The host name must be an IP address (was '"
                            + hostname + "').");
                if (port < 0 || port > IPEndPoint.MaxPort)
                    throw new ArgumentException("The port number must be in range 0-65535" +
                            " (was " + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
                IPEndPoint endpoint = new IPEndPoint(ipAddress, port);

                //== Process parameters
                int listenBacklog = Utils.GetParameter(parameters,
                        PARAM_NAME_LISTEN_BACKLOG, DEFAULT_LISTEN_BACKLOG, true);
                int simultaneousAccepts = Utils.GetParameter(parameters,
                        PARAM_NAME_SIMULTANEOUS_ACCEPTS, DEFAULT_SIMULTANEOUS_ACCEPTS, true);
                if (Log.Enabled) Log.Event("Parameters processed (backlog: {0}, accepts: {1})",
                        listenBacklog, simultaneousAccepts);

                //== Check internal state [LOCKING]
                int oldState = Interlocked.CompareExchange(ref _state, ST_LISTENING, ST_UNOPENED);
                // The parameters are parsed before this claim, so invalid arguments leave the
                // transport ST_UNOPENED.
                if (oldState == ST_CLOSED)
                {
                    throw new YaRpcTransportClosedException(_closeReason);
                }
                else if (oldState != ST_UNOPENED)
                {
                    throw new InvalidOperationException("StartListening method cannot be called if the instance is in '" + ((YaRpcTransportState) oldState).ToString()
                            + "' state.");
                }

                // From here on a failure closes the transport, since Bind or Listen may already
                // have changed the socket.
                operationStarted = true;

                //== Initiate _socket.BeginAccept operation
                Interlocked.Exchange(ref _toStringInfo, endpoint.ToString() + "L");
                _channelEstabilishedUserCallback = callback;
                _channelEstabilishedUserCallbackState = callbackState;
                // The delegate is stored before the first BeginAccept so each callback can re-arm
                // with the same delegate.
                _socketAcceptCallback = new AsyncCallback(SocketAcceptCallback);
                _listenParameters = parameters;

                _socket.Bind(endpoint);
                _socket.Listen(listenBacklog);
                // accepts connection requests are kept pending at once. With accepts 0 or
                // negative, no accept is issued and no connection is ever handed on.
                for (int i = simultaneousAccepts - 1; i >= 0; i--)
                    _socket.BeginAccept(_socketAcceptCallback, null);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);

                if (operationStarted)
                {
                    string errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                    InternalClose(false, errorText);
                    throw new YaRpcTransportClosedException(exc, errorText);
                }
                else throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.StartListening");
            }
        }

        /// <summary>
        /// Helper callback for <see cref="Socket.BeginAccept(System.Net.Sockets.Socket, int, AsyncCallback, object)"/>
        /// invoked by socket when connection is incomming.
        /// </summary>
        protected virtual void SocketAcceptCallback(IAsyncResult asyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.SocketAcceptCallback", "this={0}, "
                    + "asyncResult={1}", this, asyncResult);
            try
            {
                //== Try to fetch new socket
                Socket newSocket;
                try
                {
                    newSocket = _socket.EndAccept(asyncResult);
                }
                catch (SocketException exc)
                {
                    // An abort while still listening re-arms without handing a socket on. After
                    // StopListening the state is ST_CLOSED, and the rethrown error is ignored by
                    // the outer catch.
                    if (exc.SocketErrorCode == SocketError.OperationAborted && _state == ST_LISTENING)
                    {
                        if (Log.Enabled) Log.Event("Oops, the thread which initiated the accept "
                                + "has terminated, reinitiating the accept.");
                        newSocket = null;
                    }
                    else throw;
                }

                //== Restart pending accept operation [will invoke callback on arrival of next
                //   incomming connection to this particular port
                try
                {
                    // The accept is re-armed before the new socket is handled, so another
                    // connection can be accepted while the user callback runs. Each callback
                    // re-arms exactly one accept. After StopListening the re-arm fails on the
                    // closed socket and the error is ignored; any other failed re-arm leaves one
                    // fewer accept pending.
                    _socket.BeginAccept(_socketAcceptCallback, null);
                }
                catch (Exception exc)
                {
                    if (Log.Enabled) Log.Event("Restart of BeginAccept operation on the socket threw an exception (will be ignored): {0}", exc);
                }

                if (newSocket != null)
                {
                    //== Check internal state
                    if (_state != ST_LISTENING)
                    {
                        if (Log.Enabled) Log.Event("Listening stopped meanwhile, new socket will be closed.");
                        newSocket.Close();
                        return;
                    }

                    //== Finish up and notify the user
                    YaRpcTransportTcp newTransport = NewInstance(newSocket);
                    // The new instance is not yet visible to other threads, so its fields are set
                    // directly without Interlocked.
                    newTransport._state = ST_ACCEPTING;
                    newTransport._toStringInfo = newSocket.LocalEndPoint.ToString()
                        + " <- " + newSocket.RemoteEndPoint.ToString();
                    newTransport._lastSocketActionTicks = DateTime.Now.Ticks;
                    newTransport._isServer = true;
                    // _tag carries the listen parameters into AcceptFinish, which clears it when a
                    // user callback is set.
                    newTransport._tag = _listenParameters;
                    AcceptFinish(newTransport);
                }
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("Exception occured (will be ignored): {0}", exc);
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.SocketAcceptCallback");
            }
        }

        /// <summary>
        /// Configures internals of the instance to represent new transport
        /// which has just been finished to be estabilished.
        /// </summary>
        protected virtual void AcceptFinish(YaRpcTransportTcp transport)
        {
            //== Check state of the new transport
            if (transport._state == ST_CLOSED)
            {
                throw new YaRpcTransportClosedException(_closeReason);
            }
            else if (transport._state != ST_ACCEPTING)
            {
                throw new InvalidOperationException("State of transport changed unexpectedly to '" + ((YaRpcTransportState) transport._state).ToString()
                        + "'.");
            }
            transport._state = ST_ESTABILISHED;

            //== Notify the user
            if (_channelEstabilishedUserCallback != null)
            {
                transport._tag = null;
                try
                {
                    // The listener is passed first and the accepted transport second.
                    _channelEstabilishedUserCallback(this, transport, _channelEstabilishedUserCallbackState);
                }
                catch (Exception exc)
                {
                    // A caught ThreadAbortException is otherwise re-raised at the end of the
                    // catch. ResetAbort keeps the accept callback thread running after a user
                    // callback that aborts.
                    if (exc is ThreadAbortException)
                        Thread.ResetAbort();
                    if (Log.Enabled) Log.Event("User's YaRpcChannelEstabilished callback function thrown " 
                            + "an exception (will be ignored): {0}", exc);
                }
            }
        }

        #endregion

        #region StopListening operation

        /// <inheritdoc/>
        public override void StopListening()
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcp.StopListening", "this={0}", this);

            try
            {
                int oldState = _state;
                if (oldState == ST_CLOSED)
                {
                    throw new YaRpcTransportClosedException(_closeReason);
                }
                else if (oldState != ST_LISTENING)
                {
                    throw new InvalidOperationException("StopListening method cannot be called if the instance is in '" + ((YaRpcTransportState) oldState).ToString()
                            + "' state.");
                }

                // Closing the listening socket ends the pending accepts. The instance cannot
                // listen again because it is now ST_CLOSED.
                InternalClose(false, "Listening has been stopped by the user.");
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcp.StopListening");
            }
        }

        #endregion

        /// <summary>
        /// Base factory for new instances (called by accept logic).
        /// </summary>
        protected virtual YaRpcTransportTcp NewInstance(Socket socket)
        {
            // Derived transports override this so accepted connections get their own type.
            return new YaRpcTransportTcp(socket);
        }
    }
}
