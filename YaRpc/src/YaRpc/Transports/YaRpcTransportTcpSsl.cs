using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using YaRpc.InternalUtils;
using YaRpc.Core;
using YaRpc.Tools;

namespace YaRpc.Transports
{
    /// <summary>
    /// TCP transport layer implementation secured by SSL/TLS (<see cref="SslStream"/>).
    /// </summary>
    /// <remarks>
    /// The listening side needs its certificate (with the private key) in the
    /// <see cref="PARAM_NAME_CERTIFICATE"/> parameter. The connecting side accepts a server
    /// certificate which validates normally, or one equal to the certificate given to it
    /// in the same parameter.
    /// </remarks>
    public class YaRpcTransportTcpSsl : YaRpcTransportTcp
    {
        #region Constants

        /// <summary>
        /// Name of parameter which specifies the certificate: either a path to the certificate
        /// file (PFX file with the private key for the listening side) or an
        /// <see cref="X509Certificate2"/> instance. The listening side presents it to connecting
        /// peers, the connecting side trusts a server presenting this very certificate.
        /// </summary>
        public const string PARAM_NAME_CERTIFICATE = "ssl_certificate";

        /// <summary>
        /// Name of parameter which specifies the password of the certificate file given
        /// in <see cref="PARAM_NAME_CERTIFICATE"/> parameter.
        /// </summary>
        public const string PARAM_NAME_CERTIFICATE_PASSWORD = "ssl_certificate_password";

        /// <summary>
        /// How long (milliseconds) the SSL handshake may take before the transport
        /// is closed.
        /// </summary>
        protected const int SSL_HANDSHAKE_TIMEOUT = 30000;

        #endregion

        #region Private segment

        /// <summary>
        /// SSL stream over the underlying network socket, set once the handshake has succeeded.
        /// </summary>
        protected SslStream _sslStream;

        /// <summary>
        /// Certificate presented to connecting peers (listening transport only).
        /// </summary>
        protected X509Certificate2 _serverCertificate;

        /// <summary>
        /// Certificate trusted as the server's one even when it does not validate normally
        /// (connecting transport only, may be null).
        /// </summary>
        protected X509Certificate2 _trustedCertificate;

        /// <summary>
        /// Sends waiting to be written to <see cref="_sslStream"/>, the first one is being
        /// written. <see cref="SslStream"/> allows single write operation at a time.
        /// </summary>
        private readonly Queue<YaRpcAsyncResult> _sendQueue = new Queue<YaRpcAsyncResult>();

        /// <summary>
        /// Whether the first send of <see cref="_sendQueue"/> is being written (guarded by
        /// <see cref="_sendQueue"/> lock).
        /// </summary>
        private bool _sending;

        /// <summary>
        /// Reference to the continuation delegate of single buffer write.
        /// </summary>
        private readonly Action<Task, object> _sslWriteContinuation;

        /// <summary>
        /// Buffers of single send operation and progress of their writing.
        /// </summary>
        private class SslSendJob
        {
            public IList<ArraySegment<byte>> Buffers;
            public int Index;
            public int BytesSent;
        }

        /// <summary>
        /// Data of single SSL handshake held accross its continuation.
        /// </summary>
        private class SslHandshake
        {
            public YaRpcTransportTcpSsl Transport;
            public SslStream SslStream;
            public Timer Timer;
            public MyAsyncResult MainAsyncResult;
        }

        #endregion

        #region Construction segment

        /// <summary>
        /// Proxy constructor.
        /// </summary>
        /// <remarks>
        /// Call to this method is equal to call to constructor
        /// with all-null values.
        /// </remarks>
        public YaRpcTransportTcpSsl() : this(null)
        {
        }

        /// <summary>
        /// Proxy constructor called for passive transports (accepted connections).
        /// </summary>
        /// <param name="socket">
        /// Underlying network socket.
        /// </param>
        protected YaRpcTransportTcpSsl(Socket socket) : base(socket)
        {
            // Created once and reused for every pending write, so no delegate is allocated per
            // write.
            _sslWriteContinuation = new Action<Task, object>(SslWriteContinuation);
        }

        #endregion

        /// <summary>
        /// Human-readable name of the transport (for logging purposes).
        /// </summary>
        public override string ToString()
        {
            return "SSL" + base.ToString();
        }

        #region Certificates and handshake

        /// <summary>
        /// Get the certificate given in <see cref="PARAM_NAME_CERTIFICATE"/> parameter.
        /// </summary>
        /// <param name="parameters">Parameters dictionary where to search in.</param>
        /// <returns>The certificate or null when the parameter is not given.</returns>
        protected static X509Certificate2 GetCertificateParameter(IDictionary<string,object> parameters)
        {
            // Null parameters or a missing or null value yield null.
            object certificateObject = null;
            if (parameters != null)
                parameters.TryGetValue(PARAM_NAME_CERTIFICATE, out certificateObject);
            if (certificateObject == null)
                return null;

            // An instance given directly is returned as is, and the password parameter is then
            // ignored.
            X509Certificate2 certificate = certificateObject as X509Certificate2;
            if (certificate != null)
                return certificate;

            string path = certificateObject as string;
            if (path == null)
                throw new ArgumentException("The '" + PARAM_NAME_CERTIFICATE + "' parameter must be "
                        + "a path to a certificate file or an X509Certificate2 (was '"
                        + certificateObject.GetType().FullName + "').");

            object passwordObject = null;
            // The password is optional; a non-string value is converted by ToString.
            parameters.TryGetValue(PARAM_NAME_CERTIFICATE_PASSWORD, out passwordObject);
            if (Log.Enabled) Log.Event("Loading the certificate from '{0}'", path);
            return new X509Certificate2(path, passwordObject == null ? null : passwordObject.ToString());
        }

        /// <summary>
        /// Helper callback for <see cref="SslStream"/> validating the server certificate
        /// on the connecting side.
        /// </summary>
        protected virtual bool ValidateServerCertificate(object sender, X509Certificate certificate,
                X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            // Read once into a local so the null check and the comparison use the same instance.
            X509Certificate2 trustedCertificate = _trustedCertificate;
            // Compared by certificate hash, case-insensitively. When the server sends no
            // certificate, or no trusted one is configured, the certificate is refused.
            if (certificate != null && trustedCertificate != null && string.Equals(certificate.GetCertHashString(),
                    trustedCertificate.GetCertHashString(), StringComparison.OrdinalIgnoreCase))
            {
                if (Log.Enabled) Log.Event("The server certificate is the trusted one (errors: {0})", sslPolicyErrors);
                return true;
            }

            if (Log.Enabled) Log.Event("The server certificate is refused (errors: {0})", sslPolicyErrors);
            return false;
        }

        /// <summary>
        /// Starts the timer closing the transport when the SSL handshake does not finish
        /// in <see cref="SSL_HANDSHAKE_TIMEOUT"/>.
        /// </summary>
        private Timer StartHandshakeTimer()
        {
            // One-shot timer: it fires once after SSL_HANDSHAKE_TIMEOUT ms (period Infinite).
            return new Timer(HandshakeTimeoutCallback, null, SSL_HANDSHAKE_TIMEOUT, Timeout.Infinite);
        }

        /// <summary>
        /// Helper callback of the timer started by <see cref="StartHandshakeTimer"/>.
        /// </summary>
        private void HandshakeTimeoutCallback(object state)
        {
            if (Log.Enabled) Log.Event("SSL handshake has timed out, closing the transport {0}", this);
            InternalClose(false, TRANSPORT_FAILED_PREFIX + "The SSL handshake has timed out.");
        }

        #endregion

        #region Socket wrapper methods and properties

        /// <inheritdoc/>
        /// <remarks>
        /// Data are written to the <see cref="SslStream"/>.
        /// </remarks>
        protected override void SocketBeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            // Wrapped as a one-element list so that it goes through the same send queue as gather
            // sends.
            SocketBeginSend(new ArraySegment<byte>[] { new ArraySegment<byte>(buffer, offset, size) }, callback, state);
        }

        /// <inheritdoc/>
        /// <remarks>
        /// <see cref="SslStream"/> has no gather write: the buffers are written one after another.
        /// Sends are queued, so that buffers of different sends never interleave.
        /// </remarks>
        protected override void SocketBeginSend(IList<ArraySegment<byte>> buffers, AsyncCallback callback, object state)
        {
            SslSendJob job = new SslSendJob();
            job.Buffers = buffers;
            YaRpcAsyncResult sendAsyncResult = new YaRpcAsyncResult(callback, state, job);
            lock (_sendQueue)
            {
                _sendQueue.Enqueue(sendAsyncResult);
                // Only the thread that sets _sending drives ContinueSend. Other callers only
                // enqueue, so the writes of different sends never interleave on the SslStream.
                if (_sending)
                    return;
                _sending = true;
            }
            // Called outside the lock. Completion callbacks run from here and may call
            // SocketBeginSend again; that call only enqueues while _sending is true.
            ContinueSend();
        }

        /// <inheritdoc/>
        /// <returns>Total number of bytes sent.</returns>
        protected override int SocketEndSend(IAsyncResult asyncResult)
        {
            YaRpcAsyncResult sendAsyncResult = YaRpcAsyncResult.GetFrom(asyncResult);
            sendAsyncResult.End();
            return ((SslSendJob) sendAsyncResult.Tag).BytesSent;
        }

        /// <summary>
        /// Writes the buffers of queued sends to the <see cref="SslStream"/> until the queue is
        /// empty or a write goes asynchronous. Called only by the thread which has set
        /// <see cref="_sending"/> or by the continuation of the write in progress.
        /// </summary>
        private void ContinueSend()
        {
            while (true)
            {
                YaRpcAsyncResult sendAsyncResult;
                lock (_sendQueue)
                {
                    if (_sendQueue.Count == 0)
                    {
                        _sending = false;
                        return;
                    }
                    // Peek rather than Dequeue keeps the send at the head of the queue while its
                    // buffers are written, so FailSends fails it together with the waiting ones.
                    sendAsyncResult = _sendQueue.Peek();
                }

                SslSendJob job = (SslSendJob) sendAsyncResult.Tag;
                // When Index has passed the last buffer the send is done. A send with an empty
                // buffer list completes at once with BytesSent 0.
                if (job.Index < job.Buffers.Count)
                {
                    ArraySegment<byte> segment = job.Buffers[job.Index];
                    Task writeTask;
                    try
                    {
                        // WriteAsync may also throw before returning a task, so both ways of
                        // failing end in FailSends.
                        writeTask = _sslStream.WriteAsync(segment.Array, segment.Offset, segment.Count);
                    }
                    catch (Exception exc)
                    {
                        FailSends(exc);
                        return;
                    }
                    // The write is pending, so the loop stops here and SslWriteContinuation
                    // resumes it. _sending stays true meanwhile, so no other thread starts a
                    // write.
                    if (!writeTask.IsCompleted)
                    {
                        writeTask.ContinueWith(_sslWriteContinuation, sendAsyncResult);
                        return;
                    }
                    // A write that completed at once is finished on this thread and the loop goes
                    // on, rather than recursing through the continuation.
                    if (!EndWriteSegment(writeTask, sendAsyncResult))
                        return;
                }
                else
                {
                    // The send is removed under the lock, but it is completed outside it, so a
                    // callback that queues a new send cannot deadlock.
                    lock (_sendQueue)
                        _sendQueue.Dequeue();
                    sendAsyncResult.Completed();
                }
            }
        }

        /// <summary>
        /// Continuation of <see cref="SslStream.WriteAsync(byte[], int, int)"/> (invoked when
        /// writing of single buffer finishes asynchronously).
        /// </summary>
        private void SslWriteContinuation(Task writeTask, object state)
        {
            YaRpcAsyncResult sendAsyncResult = (YaRpcAsyncResult) state;
            // Marks the send as not completed synchronously, because this continuation runs after
            // WriteAsync has returned.
            sendAsyncResult.TrackSynchronousCompletion(false);
            if (EndWriteSegment(writeTask, sendAsyncResult))
                ContinueSend();
        }

        /// <summary>
        /// Ends writing of single buffer.
        /// </summary>
        /// <returns>False when the write failed (the sends have been failed).</returns>
        private bool EndWriteSegment(Task writeTask, YaRpcAsyncResult sendAsyncResult)
        {
            SslSendJob job = (SslSendJob) sendAsyncResult.Tag;
            try
            {
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException.
                writeTask.GetAwaiter().GetResult();
            }
            catch (Exception exc)
            {
                FailSends(exc);
                return false;
            }
            // BytesSent accumulates the segment counts, e.g. segments of 100 and 50 bytes give 150
            // once both are written.
            job.BytesSent += job.Buffers[job.Index].Count;
            job.Index++;
            return true;
        }

        /// <summary>
        /// Fails the send being written and all queued ones (the stream is broken).
        /// </summary>
        private void FailSends(Exception exc)
        {
            if (Log.Enabled) Log.Event("Writing to the SSL stream failed: {0}", exc);
            YaRpcAsyncResult[] failedSends;
            lock (_sendQueue)
            {
                // The whole queue is failed, including the send at the head, and _sending is reset
                // so a later send starts a new writer loop.
                failedSends = _sendQueue.ToArray();
                _sendQueue.Clear();
                _sending = false;
            }
            foreach (YaRpcAsyncResult failedSend in failedSends)
                failedSend.Failed(exc);
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Data are read from the <see cref="SslStream"/>. Its asynchronous read is used (not
        /// BeginRead: on Mono, SslStream.BeginRead blocks any BeginWrite until it completes).
        /// </remarks>
        protected override IAsyncResult SocketBeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            TaskCompletionSource<int> completion = new TaskCompletionSource<int>(state);
            _sslStream.ReadAsync(buffer, offset, size).ContinueWith(delegate(Task<int> readTask)
            {
                // The inner exceptions are passed on, so GetResult in SocketEndReceive rethrows
                // the read's own exception.
                if (readTask.IsFaulted)
                    completion.TrySetException(readTask.Exception.InnerExceptions);
                else if (readTask.IsCanceled)
                    completion.TrySetCanceled();
                else completion.TrySetResult(readTask.Result);
                // The callback runs only after the result is set, so SocketEndReceive called from
                // it does not block. It gets the Task created with state, so AsyncState matches
                // the caller's state.
                if (callback != null)
                    callback(completion.Task);
            });
            // The Task serves as the IAsyncResult; SocketEndReceive casts it back to Task<int>.
            return completion.Task;
        }

        /// <inheritdoc/>
        protected override int SocketEndReceive(IAsyncResult asyncResult)
        {
            return ((Task<int>) asyncResult).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Bytes available on the socket are encrypted data, not the data <see cref="SslStream"/>
        /// would return. Returns 0, so that every receive goes the asynchronous path.
        /// </remarks>
        protected override int SocketGetAvailable()
        {
            return 0;
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Data are read from the <see cref="SslStream"/>.
        /// </remarks>
        protected override int SocketReceive(byte[] buffer, int offset, int size)
        {
            // Blocks until decrypted data is available and returns 0 at the end of the stream.
            return _sslStream.Read(buffer, offset, size);
        }

        #endregion

        #region Async operation - Connect

        /// <inheritdoc/>
        /// <remarks>
        /// Starts the SSL handshake authenticating the server; the connection is estabilished
        /// when it succeeds.
        /// </remarks>
        protected override void ConnectionFinish(MyAsyncResult mainAsyncResult)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcpSsl.ConnectionFinish", "this={0}, "
                    + "mainAsyncResult={1}", this, mainAsyncResult);
            try
            {
                _trustedCertificate = GetCertificateParameter(mainAsyncResult.Parameters);

                SslHandshake handshake = new SslHandshake();
                handshake.Transport = this;
                handshake.MainAsyncResult = mainAsyncResult;
                // The NetworkStream does not own the socket, so disposing it leaves closing the
                // socket to the transport.
                handshake.SslStream = new SslStream(new NetworkStream(_socket, false), false,
                        new RemoteCertificateValidationCallback(ValidateServerCertificate));
                // Started before the handshake, so a peer that never answers cannot hold the
                // transport open forever.
                handshake.Timer = StartHandshakeTimer();
                // The hostname is the target host the server certificate is validated against when
                // it is checked normally.
                handshake.SslStream.AuthenticateAsClientAsync(mainAsyncResult.Hostname)
                        .ContinueWith(ClientHandshakeContinuation, handshake);
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcpSsl.ConnectionFinish");
            }
        }

        /// <summary>
        /// Continuation of the client SSL handshake started by <see cref="ConnectionFinish"/>.
        /// </summary>
        private void ClientHandshakeContinuation(Task handshakeTask, object state)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcpSsl.ClientHandshakeContinuation", "this={0}", this);
            SslHandshake handshake = (SslHandshake) state;
            MyAsyncResult mainAsyncResult = handshake.MainAsyncResult;
            try
            {
                // Disposed first on both success and failure. The timer may already have fired and
                // closed the transport, in which case the handshake ends in the catch below.
                handshake.Timer.Dispose();
                // Marks the connect as not completed synchronously, because the handshake finished
                // in a continuation.
                mainAsyncResult.TrackSynchronousCompletion(false);
                handshakeTask.GetAwaiter().GetResult();
                if (Log.Enabled) Log.Event("SSL handshake finished ({0})", handshake.SslStream.SslProtocol);
                // Set only after a successful handshake and before base.ConnectionFinish, which
                // may start sends and receives that use the stream.
                _sslStream = handshake.SslStream;

                base.ConnectionFinish(mainAsyncResult);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("Exception occured (will be delegated to user callback): {0}", exc);
                // When the transport is already closed with a reason (e.g. the handshake timeout),
                // that reason is kept instead of the exception message.
                string errorText = _closeReason;
                if (_state != ST_CLOSED || errorText == null)
                    errorText = TRANSPORT_FAILED_PREFIX + exc.Message;
                InternalClose(false, errorText);
                mainAsyncResult.Failed(new YaRpcTransportClosedException(exc, errorText));
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcpSsl.ClientHandshakeContinuation");
            }
        }

        #endregion

        #region Async operation - StartListening

        /// <inheritdoc/>
        /// <remarks>
        /// The certificate given in <see cref="PARAM_NAME_CERTIFICATE"/> parameter is loaded here
        /// and presented to every connecting peer.
        /// </remarks>
        public override void StartListening(string address,
                IDictionary<string,object> parameters, YaRpcChannelEstabilished callback,
                object callbackState)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcpSsl.StartListening", "this={0}, "
                    + "address={1}, parameters={2}, callback={3}, callbackState={4}", this,
                    address, parameters, callback, callbackState);
            try
            {
                // Checked before base.StartListening, so listening never starts without a usable
                // server certificate.
                X509Certificate2 certificate = GetCertificateParameter(parameters);
                if (certificate == null)
                    throw new ArgumentException("The '" + PARAM_NAME_CERTIFICATE + "' parameter "
                            + "(server certificate) is required for listening.");
                if (!certificate.HasPrivateKey)
                    throw new ArgumentException("The certificate given in the '" + PARAM_NAME_CERTIFICATE
                            + "' parameter has no private key.");
                _serverCertificate = certificate;

                base.StartListening(address, parameters, callback, callbackState);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Exception(exc);
                throw;
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcpSsl.StartListening");
            }
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Starts the SSL handshake authenticating to the remote peer; the new transport is
        /// handed on when it succeeds and closed when it fails.
        /// </remarks>
        protected override void AcceptFinish(YaRpcTransportTcp transport)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcpSsl.AcceptFinish", "this={0}, "
                    + "transport={1}", this, transport);
            // The cast holds because NewInstance creates accepted transports of this class.
            YaRpcTransportTcpSsl sslTransport = (YaRpcTransportTcpSsl) transport;
            try
            {
                SslHandshake handshake = new SslHandshake();
                handshake.Transport = sslTransport;
                // No validation callback: the server authenticates only itself and requests no
                // client certificate.
                handshake.SslStream = new SslStream(new NetworkStream(sslTransport._socket, false), false);
                // The timer belongs to the accepted transport, so a timeout closes that transport
                // and not the listener.
                handshake.Timer = sslTransport.StartHandshakeTimer();
                // Every accepted connection presents the listener's single certificate.
                handshake.SslStream.AuthenticateAsServerAsync(_serverCertificate)
                        .ContinueWith(ServerHandshakeContinuation, handshake);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("SSL handshake failed, the new transport will be closed: {0}", exc);
                sslTransport.InternalClose(false, TRANSPORT_FAILED_PREFIX + exc.Message);
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcpSsl.AcceptFinish");
            }
        }

        /// <summary>
        /// Continuation of the server SSL handshake started by <see cref="AcceptFinish"/>.
        /// </summary>
        private void ServerHandshakeContinuation(Task handshakeTask, object state)
        {
            if (Log.Enabled) Log.Enter("YaRpcTransportTcpSsl.ServerHandshakeContinuation", "this={0}", this);
            SslHandshake handshake = (SslHandshake) state;
            YaRpcTransportTcpSsl sslTransport = handshake.Transport;
            try
            {
                handshake.Timer.Dispose();
                handshakeTask.GetAwaiter().GetResult();
                if (Log.Enabled) Log.Event("SSL handshake finished ({0})", handshake.SslStream.SslProtocol);
                sslTransport._sslStream = handshake.SslStream;

                // _state is the listener's state. Listening may have stopped during the handshake,
                // and then the new transport is closed instead of being handed on.
                if (_state != ST_LISTENING)
                {
                    if (Log.Enabled) Log.Event("Listening stopped meanwhile, new transport will be closed.");
                    sslTransport.InternalClose(false, "Listening has been stopped by the user.");
                    return;
                }
                base.AcceptFinish(sslTransport);
            }
            catch (Exception exc)
            {
                if (Log.Enabled) Log.Event("SSL handshake failed, the new transport will be closed: {0}", exc);
                // A failed handshake closes only the accepted transport; the listener keeps
                // listening.
                sslTransport.InternalClose(false, TRANSPORT_FAILED_PREFIX + exc.Message);
            }
            finally
            {
                if (Log.Enabled) Log.Exit("YaRpcTransportTcpSsl.ServerHandshakeContinuation");
            }
        }

        #endregion

        /// <summary>
        /// Base factory for new instances (called by accept logic).
        /// </summary>
        protected override YaRpcTransportTcp NewInstance(Socket socket)
        {
            return new YaRpcTransportTcpSsl(socket);
        }
    }
}
