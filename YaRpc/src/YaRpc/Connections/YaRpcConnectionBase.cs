/*
 * Carries remote calls over an IYaRpcTransport in both directions and leaves the wire format to
 * derived classes through the abstract serialize, deserialize and receive-control methods.
 * Outgoing calls go through InternalRemoteCall: each is registered in _pendingCalls and in the
 * static call stacks, serialized and sent, and then completed by FinishPendingCall when its
 * response arrives, its timer fires, or the connection closes. Incoming bytes flow through
 * TransportReceiveCallback, which re-arms the next receive and passes each complete message to
 * HandleReceivedMessage. That method resolves the target object and method and runs ExecuteRequest
 * inline, on the thread pool, on a supplied worker, or on a caller thread blocked in the outgoing
 * call it nests under; replies leave through SendResponse. BeginIntialize, EndInitialize and only
 * then remote calls must follow in that order, while _state moves from none to initializing, open
 * and finally closed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using YaRpc.Core;
using YaRpc.InternalUtils;
using YaRpc.Serialization;
using YaRpc.Tools;
using YaRpc.Transports;

namespace YaRpc.Connections
{
	/// <summary>
	/// Base class for YaRpcConnection. Not used outside of YaRpc assembly.
	/// </summary>
	public abstract class YaRpcConnectionBase : IYaRpcConnection, IDisposable
	{
		// -----------------------------------------------------------------------

		#region Protected constants

		protected const int STATE_NONE				= 0;
		/// <summary>
		/// These values are cast straight to YaRpcConnectionState by the State property and by the
		/// error messages, so changing one changes what State reports.
		/// </summary>
		protected const int STATE_INITIALIZING		= 1;
		protected const int STATE_OPEN				= 4;
		protected const int STATE_CLOSED			= 8;

		#endregion

		// -----------------------------------------------------------------------

		#region Protected fields

		protected IYaRpcTransport _transport;

		/// <summary>
		/// Only changed through Interlocked: BeginIntialize moves it from none to initializing,
		/// InitializeFinish from initializing to open, and InternalClose from any state to closed,
		/// which no code here ever leaves.
		/// </summary>
		protected int _state = STATE_NONE;

		/// <summary>
		/// Set by InternalClose with CompareExchange against null, so the first reason given wins;
		/// it becomes the message of YaRpcConnectionClosedException for later calls.
		/// </summary>
		protected string _closeReason;

		protected object _tag;

		/// <summary>
		/// BeginIntialize overwrites this default with the inverse of transport.IsServer, so client
		/// connections start with incoming requests blocked and server connections start with them
		/// allowed.
		/// </summary>
		protected bool _blockIncomingRequests = true;

		/// <summary>
		/// When true, InternalRemoteCall skips causal tracking entirely and always starts a fresh
		/// call stack for each outgoing call.
		/// </summary>
		protected bool _forceNoNestedCallsTracking;

		/// <summary>
		/// Outgoing calls still awaiting completion, keyed by CallGuid. Code that takes both locks
		/// takes this dictionary's lock before the _callStacks lock.
		/// </summary>
		protected readonly Dictionary<Guid, RemoteCallInfo> _pendingCalls = new Dictionary<Guid, RemoteCallInfo>();

		/// <summary>
		/// One instance is created on the first receive and reused afterwards;
		/// ControlMessageReceiving refills it on each pass.
		/// </summary>
		protected MessageReceivingAction _receivingMessageAction;

		/// <summary>
		/// Accumulates the bytes of the message currently being received; it is swapped for a new
		/// stream each time a complete message is dispatched.
		/// </summary>
		protected YaRpcSmartStream _receivingMessageStream;
		/// <summary>
		/// Initial capacity, in bytes, of every receive stream created by TransportReceiveCallback.
		/// </summary>
		protected int _receiveStreamInitialSize = 16384;

		/// <summary>
		/// Per thread: the CallGuid of the incoming request executing on this thread.
		/// ExecuteRequest sets it and restores the previous value afterwards.
		/// </summary>
		[ThreadStatic]
		private static Guid _causalCallGuid;

		/// <summary>
		/// Per thread: the connection of that executing request, or null when the thread is not
		/// running one; InternalRemoteCall uses it to find the causal parent of a new outgoing
		/// call.
		/// </summary>
		[ThreadStatic]
		internal static IYaRpcConnection _causalConnection;
		/// <summary>
		/// Shared by every connection in the process; each access in this class is made while
		/// holding the lock on this object.
		/// </summary>
		private static readonly CallStacks _callStacks = new CallStacks();
		/// <summary>
		/// Default outgoing nesting limit of 8; InternalRemoteCall skips the check when the value
		/// is zero or less.
		/// </summary>
		private static int _maxRecursion = 8;

		#endregion

		// -----------------------------------------------------------------------

		#region Protected methods that must be implemented in derived classes

		protected abstract void SerializeMessage(YaRpcRequest request, RemoteCallInfo remoteCallInfo, YaRpcSmartStream stream);
		/// <summary>
		/// Derived classes write a complete request or response message into the given stream,
		/// which is then handed unchanged to the transport's BeginSend.
		/// </summary>
		protected abstract void SerializeMessage(YaRpcResponse result, LocalCallInfo localCallInfo, YaRpcSmartStream stream);

		/// <summary>
		/// Returns null on success or an error text that makes TransportReceiveCallback close the
		/// connection. It must set the action's flags and byte counts to tell the loop what to do
		/// next.
		/// </summary>
		protected abstract string ControlMessageReceiving(YaRpcSmartStream stream, MessageReceivingAction action);

		/// <summary>
		/// HandleReceivedMessage expects either a YaRpcResponse paired with a RemoteCallInfo, a
		/// YaRpcRequest paired with a LocalCallInfo, or a string holding an error. callInfoObj
		/// should be filled even on failure, so the error can be routed back.
		/// </summary>
		protected abstract object DeserializeMessage(YaRpcSmartStream messageStream, out object callInfoObj);

		/// <summary>
		/// Deferred part of deserialization. ExecuteRequest runs it for an incoming request on the
		/// executing thread before the call is made.
		/// </summary>
		protected abstract void DeserializeMessageBottomHalf(LocalCallInfo localCallInfo);
		/// <summary>
		/// For responses it runs when the response is consumed: on the blocked caller thread,
		/// inside FinishPendingCall, or on the thread pool when SlowResponseDeserialization is set.
		/// </summary>
		protected abstract void DeserializeMessageBottomHalf(RemoteCallInfo remoteCallInfo);

		#endregion

		// -----------------------------------------------------------------------

		#region Protected delegates to cached (reusable) methods

		protected AsyncCallback _transportReceiveCallback;
		/// <summary>
		/// This and the delegates below are created lazily the first time they are needed and
		/// stored with Interlocked.Exchange, so repeated sends, timers and queued work items reuse
		/// one delegate instead of allocating a new one each time.
		/// </summary>
		protected AsyncCallback _transportSendCallback;
		protected WaitCallback _executeRequestCallback;
		protected TimerCallback _timeoutTimerCallback;
		protected AsyncCallback _managerExecuteRequestCallback;
		protected WaitCallback _finishPendingCallSlowPartCallback;

		#endregion

		// -----------------------------------------------------------------------

		#region YaRpcConnection Overrides

		/// <summary>
		/// <see cref="YaRpcConnection.State"/>
		/// </summary>
		public YaRpcConnectionState State
		{
			get { return (YaRpcConnectionState) _state; }
		}

		/// <summary>
		/// <see cref="YaRpcConnection.IsServer"/>
		/// </summary>
		public bool IsServer
		{
			get { return _transport.IsServer; }
		}

		/// <summary>
		/// <see cref="YaRpcConnection.Tag"/>
		/// </summary>
		public object Tag
		{
			get { return _tag; }
			// Interlocked.Exchange publishes the new reference atomically to other threads.
			set { Interlocked.Exchange(ref _tag, value); }
		}

		/// <summary>
		/// <see cref="YaRpcConnection.BlockIncomingRequests"/>
		/// </summary>
		public bool BlockIncomingRequests
		{
			get { return _blockIncomingRequests; }
			set { _blockIncomingRequests = value; }
		}

		/// <summary>
		/// <see cref="YaRpcConnection.BeginIntialize"/>
		/// </summary>
		public IAsyncResult BeginIntialize(IYaRpcTransport transport, IDictionary<string, object> parameters, AsyncCallback asyncCallback, object asyncState)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.BeginIntialize", "this={0}, transport={1}, parameters={2}, asyncCallback={3}, asyncState={4}", this, transport, parameters, asyncCallback, asyncState);
			try
			{
				// Check
				if (transport == null)
					throw new ArgumentNullException("transport");

				// Set state from non-initialized to initializing
				int state = Interlocked.CompareExchange(ref _state, STATE_INITIALIZING, STATE_NONE);
				// CompareExchange returns the previous state, so only the one caller that saw none
				// proceeds. A repeated or concurrent call sees initializing or open and fails, and
				// a connection that is already closed reports its close reason.
				if (state == STATE_CLOSED)
					throw new YaRpcConnectionClosedException(_closeReason);
				if (state != STATE_NONE)
					throw new InvalidOperationException("BeginIntialize method cannot be called in '" + (YaRpcConnectionState)state + "' state.");

				// The transport is stored only after the state has been claimed, so a concurrent
				// second call cannot overwrite it.
				_transport = transport;
				_blockIncomingRequests = !transport.IsServer;

				// Create async result
				YaRpcAsyncResult asyncResult = new YaRpcAsyncResult(asyncCallback, asyncState);

				// Finish initialization
				InitializeFinish(parameters, asyncResult);
				// InitializeFinish runs synchronously within this call, so with the base
				// implementation the returned result is already completed.
				return asyncResult;
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Exception(ex);
				throw;
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.BeginIntialize");
			}
		}

		/// <summary>
		/// <see cref="YaRpcConnection.EndInitialize"/>
		/// </summary>
		public void EndInitialize(IAsyncResult asyncResult)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.EndInitialize", "this={0}, asyncResult={1}", this, asyncResult);
			try
			{
				YaRpcAsyncResult asyncResultObj = YaRpcAsyncResult.GetFrom(asyncResult);
				// Before receiving starts, End rethrows any failure recorded by InitializeFinish.
				// The following call with null then creates the receive buffers and issues the
				// first BeginReceive, so no incoming data is processed until EndInitialize has
				// been called.
				asyncResultObj.End(); // for handling exceptions...

				// First call to receive callback...
				TransportReceiveCallback(null);
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Exception(ex);
				throw;
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.EndInitialize");
			}
		}

		/// <summary>
		/// <see cref="YaRpcConnection.RemoteCall(YaRpcRequest)"/>
		/// </summary>
		public YaRpcResponse RemoteCall(YaRpcRequest request)
		{
			// Synchronous path: InternalRemoteCall blocks until the call finishes and returns the
			// response itself.
			return (YaRpcResponse)InternalRemoteCall(request, false, null, null);
		}

		/// <summary>
		/// <see cref="YaRpcConnection.BeginRemoteCall(YaRpcRequest,AsyncCallback,Object)"/>
		/// </summary>
		public IAsyncResult BeginRemoteCall(YaRpcRequest request, AsyncCallback callback, object state)
		{
			// Asynchronous path: InternalRemoteCall returns its YaRpcAsyncResult right after the
			// message has been handed to the transport.
			return (IAsyncResult)InternalRemoteCall(request, true, callback, state);
		}

		/// <summary>
		/// <see cref="YaRpcConnection.EndRemoteCall"/>
		/// </summary>
		public YaRpcResponse EndRemoteCall(IAsyncResult asyncResult)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcTransportTcp.EndRemoteCall", "this={0}, asyncResult={1}", this, asyncResult);
			try
			{
				YaRpcAsyncResult asyncResultObj = YaRpcAsyncResult.GetFrom(asyncResult);
				asyncResultObj.End(); // for handling exceptions...
				// InternalRemoteCall stored the RemoteCallInfo in Tag, and FinishPendingCall
				// filled Response before completing the result.
				RemoteCallInfo remoteCallInfo = (RemoteCallInfo)asyncResultObj.Tag;
				return remoteCallInfo.Response;
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Exception(ex);
				throw;
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcTransportTcp.EndRemoteCall");
			}
		}

		/// <summary>
		/// <see cref="YaRpcConnection.KeepAlive"/>
		/// </summary>
		public void KeepAlive()
		{
			throw new NotImplementedException("The method or operation is not implemented.");
		}

		/// <summary>
		/// <see cref="YaRpcConnection.Ping"/>
		/// </summary>
		public TimeSpan Ping()
		{
			throw new NotImplementedException("The method or operation is not implemented.");
		}

		/// <summary>
		/// <see cref="YaRpcConnection.Close"/>
		/// </summary>
		public bool Close(bool fairly)
		{
			// fairly is passed on to the transport's Close, and the manager is notified.
			return InternalClose(fairly, true, "The connection has been closed by the user.");
		}

		/// <summary>
		/// <see cref="YaRpcConnection.ConnectionClosed"/>
		/// </summary>
		public event EventHandler ConnectionClosed;

		#endregion

		// -----------------------------------------------------------------------

		#region Static properties

		/// <summary>
		/// Connection of the call being executed on the current thread.
		/// </summary>
		public static IYaRpcConnection ContextConnection
		{
			// Non-null only while the current thread is inside ExecuteRequest.
			get { return _causalConnection; }
		}

		/// <summary>
		/// Maximum depth of nested outgoing calls (zero or less means no limit).
		/// </summary>
		public static int MaxRecursion
		{
			get { return _maxRecursion; }
			set { Interlocked.Exchange(ref _maxRecursion, value); }
		}

		#endregion

		// -----------------------------------------------------------------------

		#region Internals

		/// <summary>
		/// Initialization is finished by derived classes. Derived classes should ensure that
		/// whole protocol negotiation is performed synchronously, without sending other
		/// YaRpc messages but only transport messages for negotiation.
		/// 
		/// If everything is OK, this method MUST call <see cref="YaRpcAsyncResult.Completed"/> at
		/// the end, otherwise <see cref="YaRpcAsyncResult.Failed"/>.
		/// </summary>
		protected virtual void InitializeFinish(IDictionary<string, object> parameters, YaRpcAsyncResult asyncResult)
		{
			// Change state from initialization to open
			int state = Interlocked.CompareExchange(ref _state, STATE_OPEN, STATE_INITIALIZING);
			// Moves the state to open only from initializing; a close that happened during
			// negotiation is reported with its reason.
			if (state == STATE_CLOSED)
				throw new YaRpcConnectionClosedException(_closeReason);
			if (state != STATE_INITIALIZING)
				throw new InvalidOperationException("InitializeFinish method cannot be called in '" + (YaRpcConnectionState)state + "' state.");

			// The base implementation has nothing to negotiate, so it completes at once.
			asyncResult.Completed();
		}

		/// <summary>
		/// This method implements sending of request and receiving of response in one method. If isAsync parameter is false,
		/// the method blocks and waits for response. If isAsync is true, the return value is IAsyncResult object (for
		/// implementation of BeginRemoteCall method)
		/// </summary>
		protected object InternalRemoteCall(YaRpcRequest request, bool isAsync, AsyncCallback callback, object callbackState)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.InternalRemoteCall", "this={0}, request={1}, isAsync={2}, callback={3}, callbackState={4}", this, request, isAsync, callback, callbackState);
			try
			{
				// Check number and state of connection
				if (request == null)
					throw new ArgumentNullException("request");
				// The state is read once; if the connection closes later, InternalClose finishes
				// the registered call with an error.
				int state = _state;
				if (state == STATE_CLOSED)
					throw new YaRpcConnectionClosedException(_closeReason);
				if (state != STATE_OPEN)
					throw new InvalidOperationException("Remote call cannot be invoked if connection is in '" + (YaRpcConnectionState)state + "' state.");

				// Reserve timeout time
				int timeoutMs = Timeout.Infinite;
				// Only durations longer than one millisecond, up to the constant limit, become a
				// timer; anything else, including exactly 1 ms or a negative value, means wait
				// forever. For example, 2.5 s is 25,000,000 ticks, which gives timeoutMs = 2500.
				long timeSpanTicks = request.Timeout.Ticks;
				if (timeSpanTicks > TimeSpan.TicksPerMillisecond && timeSpanTicks <= 864000000000000L)
					timeoutMs = (int)(timeSpanTicks / TimeSpan.TicksPerMillisecond);

				// Create RemoteCallInfo object
				RemoteCallInfo remoteCallInfo = new RemoteCallInfo();
				remoteCallInfo.Connection = this;
				// This GUID keys the call in _pendingCalls and in the call stacks, and it
				// identifies the call in both directions.
				remoteCallInfo.CallGuid = YaRpcManager.NewGuid();
				remoteCallInfo.Flags = request.Flags;
				// A missing definition list is replaced by the shared empty array, so later code
				// never sees null.
				remoteCallInfo.InputsDefinition = request.InputsDefinition ?? Utils.EMPTY_VALUE_DEFINITION_ARRAY;
				remoteCallInfo.OutputsDefinition = request.OutputsDefinition ?? Utils.EMPTY_VALUE_DEFINITION_ARRAY;

				// Create async result object or wait handle object according to called method mode
				YaRpcAsyncResult asyncResult = null;
				// Async calls keep the RemoteCallInfo in the result's Tag for EndRemoteCall. Sync
				// calls get an AutoResetEvent that wakes the caller both for the final response
				// and for nested requests.
				if (isAsync)
				{
					asyncResult = new YaRpcAsyncResult(callback, callbackState);
					asyncResult.Tag = remoteCallInfo;

					remoteCallInfo.AsyncResult = asyncResult;
					asyncResult.TrackSynchronousCompletion(false);
				}
				else
					remoteCallInfo.CallerBlock = new AutoResetEvent(false);

				// No tracking of nested calls if it is not possible at all
				bool transportSendInvoked = false;
				try
				{
					bool causalCallPushed = false;
					// Tracking is skipped when this connection forces it off or when the request
					// carries NoRemoteNesting.
					bool doCausalTracking = (!_forceNoNestedCallsTracking && (request.Flags & YaRpcRequestFlags.NoRemoteNesting) == 0);
					if (doCausalTracking)
					{
						// Non-null only when this thread is already executing an incoming request,
						// which makes this outgoing call its child.
						IYaRpcConnection ctxConnection = _causalConnection;
						if (ctxConnection != null)
						{
							Guid ctxCallGuid = _causalCallGuid;

							// Lock causal call stack
							lock (_callStacks)
							{
								// Get causal call from the call-stack
								CallStacksStatus callStacksStatus = _callStacks.GetCausalCallForConnection(ctxConnection, ctxCallGuid, this, out remoteCallInfo.NestedToCallGuid);
								// GetCausalCallForConnection writes into
								// remoteCallInfo.NestedToCallGuid the call on this connection that
								// the new call nests under.
								switch (callStacksStatus)
								{
									case CallStacksStatus.Success:
									case CallStacksStatus.CausalCallNotFound:
										// Both Success and CausalCallNotFound push the new call on
										// top of the current context call's stack and report the
										// resulting depth.
										callStacksStatus = _callStacks.PushCall(true, this, remoteCallInfo.CallGuid, ctxConnection, ctxCallGuid, out int depth);
										if (callStacksStatus != CallStacksStatus.Success)
											throw new YaRpcException("An error occured while pushing the call to call-stack (" + callStacksStatus + ").");

										// Check recursion
										int maxDepth = _maxRecursion;
										// For example, with the default limit of 8, a push that
										// reports depth 9 is removed again and the call fails. A
										// limit of zero or less disables this check.
										if (maxDepth > 0 && depth > maxDepth)
										{
											callStacksStatus = _callStacks.RemoveCall(true, this, remoteCallInfo.CallGuid);
											throw new YaRpcException("Maximum recursion depth reached (current depth {0}, maximum {1}).", depth, maxDepth);
										}
										// Marks the call as already placed on a stack, so no
										// separate root stack is created for it below.
										causalCallPushed = true;
										break;

									// Any other status aborts the call before anything has been
									// sent.
									default:
										throw new YaRpcException(
											"An error occured while looking for the causal call for the current connection (" + callStacksStatus +
											"). This may be caused by the fact that some asynchronous remote method call made from current thread is still pending. You should set " +
											YaRpcRequestFlags.NoRemoteNesting + " flag if this is the case.");
								}
							}
						}
					}

					// Create call stack (if has not been created as a causal call)
					if (!causalCallPushed)
					{
						CallStacksStatus callStacksStatus;
						// No causal parent: the call starts a new stack of its own.
						lock (_callStacks)
							callStacksStatus = _callStacks.CreateCallStack(true, this, remoteCallInfo.CallGuid);
						if (callStacksStatus != CallStacksStatus.Success)
							throw new YaRpcException("Creation of new call-stack failed (" + callStacksStatus + ").");
					}

					// Store RemoteCallInfo object to queue
					lock (_pendingCalls)
						_pendingCalls.Add(remoteCallInfo.CallGuid, remoteCallInfo);

					// Serialize message
					YaRpcSmartStream stream = new YaRpcSmartStream();
					// The call was added to _pendingCalls before serialization and sending, so a
					// nested request that arrives while the send is still in progress can already
					// find it.
					SerializeMessage(request, remoteCallInfo, stream);
					remoteCallInfo.MessageSize = stream.Length;
					if (Log.Enabled)
						Log.Event("Sending remote call to tranposrt (CallGuid={0}, MessageSize={1})", remoteCallInfo.CallGuid, remoteCallInfo.MessageSize);

					// Send message
					if (_transportSendCallback == null)
						Interlocked.Exchange(ref _transportSendCallback, TransportSendCallback);

					// Ready timeout time
					if (timeoutMs > 0)
					{
						if (_timeoutTimerCallback == null)
							Interlocked.Exchange(ref _timeoutTimerCallback, TimeoutTimerCallback);
						// A one-shot timer (its period is Infinite) calls TimeoutTimerCallback
						// once. It is started before BeginSend, so the timeout also covers the
						// send; FinishPendingCall disposes it.
						remoteCallInfo.TimeoutTimer = new Timer(_timeoutTimerCallback, remoteCallInfo, timeoutMs, Timeout.Infinite);
					}

					// Start sending
					transportSendInvoked = true;
					_transport.BeginSend(stream, _transportSendCallback, remoteCallInfo);
					transportSendInvoked = false;

					// Asynchronous call returns immediately
					if (isAsync)
						return asyncResult;
				}
				catch (Exception ex)
				{
					if (Log.Enabled)
						Log.Event("An exception occured, cleaning internal structures: {0}", ex);

					// Clean everything
					FinishPendingCall(remoteCallInfo, true, null, null);
					if (remoteCallInfo.CallerBlock != null)
					{
						remoteCallInfo.CallerBlock.Close();
						remoteCallInfo.CallerBlock = null;
					}

					// Close connection
					if (transportSendInvoked)
						InternalClose(true, true, "The connection has failed: " + ex.Message);

					throw;
				}

				// Wait for responses while some nested calls pending
				while (true)
				{
					// Each wake-up is either the final completion (NestedCall is null) or a nested
					// incoming request that HandleReceivedMessage handed to this blocked thread.
					// The request is run here, and then the thread waits again.
					remoteCallInfo.CallerBlock.WaitOne();

					LocalCallInfo nestedCall;
					lock (remoteCallInfo)
					{
						// If nested call is pending, execute it
						if (remoteCallInfo.NestedCall != null)
							nestedCall = remoteCallInfo.NestedCall;
						// Method has been definitely finished, wrap-up and return response object to the caller
						else
						{
							// Once Finished is set and NestedCall is null, nothing signals this
							// event any more, so it is closed here. The response stream exists
							// only for responses that came from the wire, not for timeouts or
							// closes, and only then is the deferred deserialization run on this
							// caller thread.
							remoteCallInfo.CallerBlock.Close();
							remoteCallInfo.CallerBlock = null;

							// Obtain additional informations about method definition from response message
							if (remoteCallInfo.ResponseMessageStream != null)
								DeserializeMessageBottomHalf(remoteCallInfo);

							// Check response
							if ((remoteCallInfo.Flags & YaRpcRequestFlags.NoExceptionThrowing) == 0)
							{
								// With NoExceptionThrowing set, the exception stays inside the
								// returned response for the caller to inspect.
								Exception ex = remoteCallInfo.Response.Exception;
								if (ex != null)
								{
									if (Log.Enabled)
										Log.Event("Remote call finished with exception (will be thrown): {0}", remoteCallInfo.Response.Exception);
									// Exceptions of other types are wrapped in
									// YaRpcRemoteCallException before being thrown.
									if (!(ex is YaRpcRemoteCallException))
										ex = new YaRpcRemoteCallException(ex);
									throw ex;
								}
							}

							// Return remote call response
							if (Log.Enabled)
								Log.Event("Remote call finished, returning response: {0}", remoteCallInfo.Response);
							return remoteCallInfo.Response;
						}
					}
					if (Log.Enabled)
						Log.Event("Executing subsequent method call [{0}]", nestedCall);
					// Runs outside the lock on remoteCallInfo, so user code does not hold it and
					// other threads can still lock the call. SendResponse later clears NestedCall,
					// which lets the loop finish or accept the next nested request.
					ExecuteRequest(nestedCall);
				}
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Exception(ex);
				throw;
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.InternalRemoteCall");
			}
		}

		/// <summary>
		/// Receive loop. EndInitialize calls it once with null; afterwards the transport calls it
		/// on each completed receive. Each pass asks ControlMessageReceiving what the buffered
		/// bytes mean, swaps in a fresh stream when a message is complete, issues the next
		/// BeginReceive, and only then dispatches the message, so reading goes on while the message
		/// is handled.
		/// </summary>
		internal protected void TransportReceiveCallback(IAsyncResult asyncResult)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.TransportReceiveCallback", "this={0}, asyncResult={1}", this, asyncResult);
			try
			{
				// Finish transport's receiving if called from callback
				if (asyncResult != null)
					_transport.EndReceive(asyncResult);

				// If called first time
				else
				{
					// Log
					if (Log.Enabled)
						Log.Event("Performing first time initialization...");

					// Initialize structures
					_receivingMessageAction = new MessageReceivingAction();
					_receivingMessageStream = new YaRpcSmartStream(_receiveStreamInitialSize);
					// Cached once so every later BeginReceive reuses the same delegate.
					_transportReceiveCallback = TransportReceiveCallback;
				}

				MessageReceivingAction action = _receivingMessageAction;
				YaRpcSmartStream stream = _receivingMessageStream;
				string errMsg = ControlMessageReceiving(stream, action);
				if (errMsg != null)
				{
					if (Log.Enabled)
						Log.Event("ControlMessageReceiving() failed with following error: {0}", errMsg);
					// A protocol error closes the connection abruptly (fairly is false).
					InternalClose(false, true, "The connection has failed: " + errMsg);
					return;
				}
				MessageReceivingActionFlags flags = action.Flags;

				// Handle received message
				if ((flags & MessageReceivingActionFlags.DispatchReceivedMessage) != 0)
				{
					if (Log.Enabled)
						Log.Event("Message has been received completely ({0} bytes)...", stream.Length);
					// The new stream is installed before the next BeginReceive, so the transport
					// writes into it while the finished stream is being dispatched.
					_receivingMessageStream = new YaRpcSmartStream(_receiveStreamInitialSize);

					// Handle excess
					if ((flags & MessageReceivingActionFlags.DataExcess) != 0)
					{
						if (Log.Enabled)
							Log.Event("Data excess will be copied to new stream ({0} bytes)...", action.ExcessBytes);
						// Trailing bytes belong to the next message. For example, with a stream
						// length of 1200 and ExcessBytes of 200, bytes 1000 to 1199 are copied
						// into the new stream.
						_receivingMessageStream.Write_FromStream(stream, stream.Length - action.ExcessBytes, action.ExcessBytes);
					}
				}

				// Select subsequent action
				if ((flags & MessageReceivingActionFlags.IgnoreSubsequentData) != 0)
				{
					if (Log.Enabled)
						Log.Event("Next data is to be ignored ({0} bytes)...", action.IgnoreBytes);
					// IgnoreSubsequentData takes precedence over ReceiveNextData. Passing a null
					// stream with min and max both set to IgnoreBytes reads exactly that many
					// bytes and keeps none.
					_transport.BeginReceive(action.IgnoreBytes, action.IgnoreBytes, null, _transportReceiveCallback, null);
				}
				else if ((flags & MessageReceivingActionFlags.ReceiveNextData) != 0)
				{
					if (Log.Enabled)
						Log.Event("Start receiving next data (min {0}, max {1} bytes)...", action.ReceiveMinBytes, action.ReceiveMaxBytes);
					// When neither flag is set, no further receive is started and the loop ends.
					_transport.BeginReceive(action.ReceiveMinBytes, action.ReceiveMaxBytes, _receivingMessageStream, _transportReceiveCallback, null);
				}

				// Handle incoming message
				if ((flags & MessageReceivingActionFlags.DispatchReceivedMessage) != 0)
					HandleReceivedMessage(stream);
			}
			catch (Exception ex)
			{
				// Any failure, including one thrown by message dispatch, closes the connection
				// instead of reaching the transport's calling thread.
				if (Log.Enabled)
					Log.Event("Exception occured (will be ignored, but connection will be closed): {0}", ex);

				// Close object
				InternalClose(false, true, "The connection has failed: " + ex.Message);
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.TransportReceiveCallback");
			}
		}

		/// <summary>
		/// Routes one complete message. A response completes its pending call. A request is checked
		/// (object key, registered object, method key, method definition, nesting, call stack), and
		/// any check that fails jumps to CheckErrMsgLabel, which sends an error response. Otherwise
		/// the request is executed according to the method's flags.
		/// </summary>
		private void HandleReceivedMessage(YaRpcSmartStream messageStream)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.HandleReceivedMessage", "this={0}, messageStream={1}", this, messageStream);
			LocalCallInfo localCallInfo = null;
			try
			{
				// Deserialize received message
				object messageObj = null;
				object callInfoObj = null;
				Exception ex = null;
				try
				{
					messageObj = DeserializeMessage(messageStream, out callInfoObj);
					// A string result from the deserializer is treated as an error text, exactly
					// like a thrown exception.
					if (messageObj is string)
					{
						ex = new Exception((string)messageObj);
						messageObj = null;
					}
				}
				catch (Exception deserializationEx)
				{
					if (Log.Enabled)
						Log.Event("Deserialization of message thrown an exception: {0}", deserializationEx);
					ex = deserializationEx;
				}

				// Check if deserialization has failed
				if (ex != null)
				{
					if (Log.Enabled)
						Log.Event("Deserialization encountered problems, finishing: {0}", ex);

					// A failed request is answered with an error response; a failed response
					// completes its pending call with an error. With neither kind of call info,
					// the message is dropped.
					if (callInfoObj is LocalCallInfo)
					{
						if (Log.Enabled)
							Log.Event("Sending response...");
						YaRpcResponse response = new YaRpcResponse(ex);
						SendResponse((LocalCallInfo)callInfoObj, response);
					}
					else if (callInfoObj is RemoteCallInfo)
					{
						if (Log.Enabled)
							Log.Event("Finishing pending call...");
						YaRpcResponse response = new YaRpcResponse(ex);
						FinishPendingCall((RemoteCallInfo)callInfoObj, true, response, null);
					}
					else
					{
						if (Log.Enabled)
							Log.Event("No information obtained from the message...");
					}
					return;
				}

				//
				// Parse message and choose action after its accomplishment
				//

				// Response
				if (messageObj is YaRpcResponse)
				{
					YaRpcResponse response = (YaRpcResponse)messageObj;
					RemoteCallInfo remoteCallInfo = (RemoteCallInfo)callInfoObj;

					// The stream is kept with the call so the deferred deserialization can run
					// later on the consuming thread.
					FinishPendingCall(remoteCallInfo, true, response, messageStream);
					return;
				}

				//
				// Request
				//

				YaRpcRequest request = (YaRpcRequest)messageObj;
				RemoteCallInfo nestedTo;
				localCallInfo = (LocalCallInfo)callInfoObj;

				// Check object identifier
				string errMsg = null;
				Exception errMsgEx = null;
				string objectKey = request.ObjectKey;
				if (objectKey == null)
				{
					errMsg = "Object key cannot be null.";
					goto CheckErrMsgLabel;
				}
				// The object is looked up by its key in the manager's registry; null means nothing
				// is registered under that key.
				localCallInfo.Remotable = YaRpcManager.GetRegisteredObject(objectKey);
				if (localCallInfo.Remotable == null)
				{
					errMsg = "The remotable object was not found (object '" + objectKey + "').";
					goto CheckErrMsgLabel;
				}

				// Check method identifier
				string methodKey = request.MethodKey;
				if (methodKey == null)
				{
					errMsg = "Method key cannot be null.";
					goto CheckErrMsgLabel;
				}
				try
				{
					// The remotable may also return a worker through the out parameter;
					// synchronous calls then run on that worker instead of the thread pool.
					localCallInfo.MethodDefinition = localCallInfo.Remotable.GetMethodDefinition(methodKey, this, out localCallInfo.Worker);
				}
				catch (Exception mdEx)
				{
					errMsg = "Remotable object's GetMethodDefinition() method thrown an exception (object '" + objectKey + "', method '" + methodKey + "').";
					errMsgEx = mdEx;
					goto CheckErrMsgLabel;
				}
				if (localCallInfo.MethodDefinition == null)
				{
					errMsg = "The remotable object does not know the method (object '" + objectKey + "', method '" + methodKey + "').";
					goto CheckErrMsgLabel;
				}

				// Supplied method definition attributes
				YaRpcMethodFlags methodFlags = localCallInfo.MethodDefinition.Flags;

				// Check causal call
				if (localCallInfo.NestedToCallGuid != Guid.Empty && (methodFlags & YaRpcMethodFlags.NoNesting) == 0)
				{
					// Nesting applies only when the request names a parent call and the method
					// does not forbid nesting. The parent is searched among this connection's own
					// pending outgoing calls.
					lock (_pendingCalls)
					{
						_pendingCalls.TryGetValue(localCallInfo.NestedToCallGuid, out localCallInfo.NestedTo);
						// A missing parent is an error only when the method sets
						// FailWhenCallToNestNotAvailable; otherwise the request runs as a root
						// call.
						if (localCallInfo.NestedTo == null &&
							(methodFlags & YaRpcMethodFlags.FailWhenCallToNestNotAvailable) != 0)
						{
							errMsg = "The pending remote call to nest to was not found (pending call GUID '" + localCallInfo.NestedToCallGuid + "').";
							goto CheckErrMsgLabel;
						}

						nestedTo = localCallInfo.NestedTo;
						if (nestedTo != null && (nestedTo.Flags & YaRpcRequestFlags.NoRemoteNesting) == 0)
						{
							// A parent can host only one nested call at a time; SendResponse
							// clears this slot when the nested call answers.
							if (nestedTo.NestedCall != null)
							{
								errMsg = "Another nested call is still executing.";
								goto CheckErrMsgLabel;
							}

							lock (_callStacks)
							{
								// The incoming call is pushed on the parent call's stack.
								CallStacksStatus callStacksStatus = _callStacks.PushCall(false, this, localCallInfo.CallGuid, this, nestedTo.CallGuid, out int depth);
								if (callStacksStatus != CallStacksStatus.Success)
								{
									errMsg = "Error pushing the call to call-stack (" + callStacksStatus + ").";
									goto CheckErrMsgLabel;
								}

								// Check recursion
								int maxDepth = YaRpcManager.MaxRecursionDepth;
								// The limit here comes from YaRpcManager.MaxRecursionDepth and is
								// compared directly, with no special case for zero or negative
								// values.
								if (depth > maxDepth)
								{
									_callStacks.RemoveCall(false, this, localCallInfo.CallGuid);
									errMsg = "Maximum recursion depth of " + maxDepth + " reached.";
									goto CheckErrMsgLabel;
								}
							}
						}
					}
				}

				// Create new call-stack
				if (localCallInfo.NestedTo == null)
				{
					// Not nested: the incoming call starts its own stack.
					CallStacksStatus callStacksStatus;
					lock (_callStacks)
						callStacksStatus = _callStacks.CreateCallStack(false, this, localCallInfo.CallGuid);
					if (callStacksStatus != CallStacksStatus.Success)
					{
						errMsg = "Error creating new call-stack (" + callStacksStatus + ").";
						goto CheckErrMsgLabel;
					}
				}

				// Fast executable
				if ((methodFlags & YaRpcMethodFlags.FastExecution) != 0)
				{
					// FastExecution runs on the thread that delivered the data. The next receive
					// was already started in TransportReceiveCallback.
					if (Log.Enabled)
						Log.Event("Executing fast method in IOCP thread.");
					ExecuteRequest(localCallInfo);
					return;
				}

				// Sync/async method
				if (_executeRequestCallback == null)
					Interlocked.Exchange(ref _executeRequestCallback, ExecuteRequest);
				// For asynchronous methods only the Begin part runs here, inline unless
				// SlowDeserialization sends the deferred deserialization to the thread pool.
				if ((methodFlags & YaRpcMethodFlags.Asynchronous) != 0)
				{
					if ((methodFlags & YaRpcMethodFlags.SlowDeserialization) != 0)
					{
						if (Log.Enabled)
							Log.Event("Executing async method with slow deserialization on thread pool.");
						ThreadPool.QueueUserWorkItem(_executeRequestCallback, localCallInfo);
					}
					else
					{
						if (Log.Enabled)
							Log.Event("Executing async method in IOCP thread.");
						ExecuteRequest(localCallInfo);
					}
					return;
				}

				// Nested call
				if (localCallInfo.NestedTo != null)
				{
					RemoteCallInfo nestedToObj = localCallInfo.NestedTo;
					LocalCallInfo pendingNestedCall = null;

					// A synchronous nested call is handed to the caller thread that is blocked in
					// InternalRemoteCall, so the callback runs on the thread that started the
					// outer call.
					lock (nestedToObj)
					{
						pendingNestedCall = nestedToObj.NestedCall;

						// Requires that the parent has not finished, that no other nested call is
						// pending, and that the caller is a synchronous one (async callers have no
						// CallerBlock).
						if (!nestedToObj.Finished && pendingNestedCall == null && nestedToObj.CallerBlock != null)
						{
							if (Log.Enabled)
								Log.Event("Executing sync method on blocked causal thread.");
							Interlocked.Exchange(ref nestedToObj.NestedCall, localCallInfo);
							// Wakes the waiting loop in InternalRemoteCall, which picks up
							// NestedCall and runs ExecuteRequest.
							nestedToObj.CallerBlock.Set();
							return;
						}
					}
					if (Log.Enabled)
						Log.Event("Causal call to nest to is not available.");
					// The call falls back to ordinary execution; clearing NestedTo keeps
					// SendResponse from touching the parent.
					localCallInfo.NestedTo = null;

					if ((methodFlags & YaRpcMethodFlags.FailWhenCallToNestNotAvailable) != 0)
					{
						// Under FailWhenCallToNestNotAvailable the request is refused, either
						// because another nested call is busy or because the parent has already
						// finished.
						if (pendingNestedCall != null)
						{
							errMsg = "WARNING: There is already another nested call in execution (nested call GUID " + pendingNestedCall.CallGuid + ").";
							goto CheckErrMsgLabel;
						}

						errMsg = "The pending remote call to nest to finished meanwhile (pending call GUID '" + localCallInfo.NestedToCallGuid + "').";
						goto CheckErrMsgLabel;
					}
				}

				// Thread-pool
				if (localCallInfo.Worker != null)
				{
					if (Log.Enabled)
						Log.Event("Executing sync method on supplied worker ({0}).", localCallInfo.Worker);
					// A worker supplied by GetMethodDefinition takes priority over the shared
					// thread pool.
					localCallInfo.Worker.QueueWorkItem(_executeRequestCallback, localCallInfo);
				}
				else
				{
					if (Log.Enabled)
						Log.Event("Executing sync method on thread-pool.");
					ThreadPool.QueueUserWorkItem(_executeRequestCallback, localCallInfo);
				}
				return;

				// Shared error exit for every failed check. localCallInfo is always set by the
				// time any goto can jump here.
				CheckErrMsgLabel:
				if (Log.Enabled)
					Log.Event("Some problem found: {0} ({1})", errMsg, errMsgEx);

				// The error text goes back to the caller as a YaRpcException, with any caught
				// exception as its inner exception.
				SendResponse(localCallInfo, new YaRpcResponse(new YaRpcException(errMsg, errMsgEx)));
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Event("Exception occured (will be ignored), trying to send response: {0}", ex);

				if (localCallInfo != null)
				{
					// Answers only if no response has gone out yet; SendResponse repeats the same
					// guard atomically.
					if (localCallInfo.ResponseAlreadySent == 0)
					{
						if (Log.Enabled)
							Log.Event("Trying to send failure response.");
						SendResponse(localCallInfo, new YaRpcResponse(ex));
					}
				}
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.HandleReceivedMessage");
			}
		}

		/// <summary>
		/// Whichever caller first swaps the state to closed does the cleanup; later callers get
		/// false. For example, closing from none performs no call cleanup, does not close the
		/// transport and does not notify the manager, but still raises ConnectionClosed.
		/// </summary>
		protected internal bool InternalClose(bool fairly, bool notifyManager, string reason)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.InternalClose", "this={0}, fairly={1}, reason={2}, notifyManager={3}", this, fairly, reason, notifyManager);
			try
			{
				// Fill reason
				if (reason == null)
					reason = "Connection has been closed for an unknown reason.";
				// The first reason stored is kept and later reasons are ignored.
				Interlocked.CompareExchange(ref _closeReason, reason, null);

				// Close everything if connection is still open
				int oldState = Interlocked.Exchange(ref _state, STATE_CLOSED);
				// Only a previous state of closed means another caller already did the work.
				if (oldState != STATE_NONE && oldState != STATE_INITIALIZING && oldState != STATE_OPEN)
				{
					if (Log.Enabled)
						Log.Event("Connection is already closed...");
					return false;
				}

				if (oldState != STATE_NONE)
				{
					// Trash-out all pending calls
					lock (_pendingCalls)
					{
						string errMsg = "The connection has been closed: " + reason;
						// cleanUp is false because the dictionary is being enumerated and must not
						// be modified. Each waiting caller receives an error response that carries
						// the close reason.
						foreach (RemoteCallInfo remoteCallInfo in _pendingCalls.Values)
							FinishPendingCall(remoteCallInfo, false, new YaRpcResponse(new YaRpcException(errMsg)), null);

						// Clean call-stack
						lock (_callStacks)
							_callStacks.RemoveAllCalls(this, null);
					}

					// Close transport
					try
					{
						// Transport errors are swallowed so the manager notification and the event
						// still happen.
						_transport.Close(fairly);
					}
					catch (Exception ex)
					{
						if (Log.Enabled)
							Log.Event("IYaRpcTransport.Close() thrown an exception (will be ignored): {0}", ex);
					}
				}

				// Notify the manager
				if (notifyManager && oldState != STATE_NONE)
					YaRpcManager.NotifyConnectionClosed(this);

				// Notify listeners
				if (ConnectionClosed != null)
					ConnectionClosed(this, EventArgs.Empty);
				// Returns true to the caller that performed the close, and the catch below also
				// returns true when a notification or handler throws.
				return true;
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Event("Exception occured (will be ignored): {0}", ex);
				return true;
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.InternalClose");
			}
		}

		/// <summary>
		/// Single completion point for an outgoing call, reached from a response, a deserialization
		/// failure, the timeout timer, send cleanup and close. Only the first path wins: removal
		/// from _pendingCalls and the Finished test under the call's lock both act as gates.
		/// </summary>
		protected virtual void FinishPendingCall(RemoteCallInfo remoteCallInfo, bool cleanUp, YaRpcResponse response, YaRpcSmartStream messageStream)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.FinishPendingCall", "this={0}, remoteCallInfo={1}, cleanUp={2}, response={3}, messageStream={4}", this, remoteCallInfo, cleanUp, response, messageStream);
			try
			{
				// Check if call was not already removed from queue
				if (remoteCallInfo.Finished)
					return;

				// Remove from pending calls
				if (cleanUp)
				{
					lock (_pendingCalls)
					{
						// A false result means another path has already removed and is finishing
						// this call.
						if (!_pendingCalls.Remove(remoteCallInfo.CallGuid))
							return;

						// Clean call-stack (done here because of possible occurence of race condition when cleaned in subsequent _state set)
						CallStacksStatus callStacksStatus;
						lock (_callStacks)
							callStacksStatus = _callStacks.RemoveCall(true, this, remoteCallInfo.CallGuid);
						if (Log.Enabled)
							Log.Event("Internal structures cleaned [callGuid={0}, callStacksStatus={1}]", remoteCallInfo.CallGuid, callStacksStatus);
					}
				}

				// Finish call object (this must be enclosed by lock, remoteCallInfo.Finished is not enclosed or other control)
				YaRpcAsyncResult asyncResult = null;
				// This lock is the one shared with the caller's waiting loop and with
				// HandleReceivedMessage.
				lock (remoteCallInfo)
				{
					// This test is enclosed by lock on purpose
					if (remoteCallInfo.Finished)
						return;

					// Set remote call to finished
					remoteCallInfo.Finished = true;
					remoteCallInfo.ResponseMessageStream = messageStream;

					// Stop timeout timer if any...
					if (remoteCallInfo.TimeoutTimer != null)
					{
						remoteCallInfo.TimeoutTimer.Dispose();
						remoteCallInfo.TimeoutTimer = null;
					}

					// Set result of the call
					if (response != null)
					{
						// A null response (send cleanup) only marks the call finished. A sync
						// caller is woken and does its own deserialization; an async result is
						// completed outside the lock.
						remoteCallInfo.Response = response;
						if (remoteCallInfo.AsyncResult != null)
							asyncResult = remoteCallInfo.AsyncResult;
						else
						{
							remoteCallInfo.CallerBlock.Set();
							return;
						}
					}
				}

				if (asyncResult != null)
				{
					if (messageStream != null)
					{
						// SlowResponseDeserialization moves the deferred deserialization and the
						// completion to the thread pool.
						if ((remoteCallInfo.Flags & YaRpcRequestFlags.SlowResponseDeserialization) != 0)
						{
							if (_finishPendingCallSlowPartCallback == null)
								Interlocked.Exchange(ref _finishPendingCallSlowPartCallback, FinishPendingCallSlowPart);
							ThreadPool.QueueUserWorkItem(_finishPendingCallSlowPartCallback, remoteCallInfo);
							return;
						}

						try
						{
							DeserializeMessageBottomHalf(remoteCallInfo);
						}
						catch (Exception deserializationEx)
						{
							asyncResult.Failed(deserializationEx);
							return;
						}
					}

					Exception ex = response.Exception;
					// With NoExceptionThrowing an error response still completes normally, and
					// EndRemoteCall returns it.
					if (ex != null && (remoteCallInfo.Flags & YaRpcRequestFlags.NoExceptionThrowing) == 0)
						asyncResult.Failed(ex);
					else
						asyncResult.Completed();
				}
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Event("Exception occured (will be ignored): {0}", ex);
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.FinishPendingCall");
			}
		}

		/// <summary>
		/// Thread-pool continuation of FinishPendingCall for async calls with
		/// SlowResponseDeserialization: it runs the same deserialization and completion steps.
		/// </summary>
		protected virtual void FinishPendingCallSlowPart(object remoteCallInfoObj)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.FinishPendingCallSlowPart", "this={0}, remoteCallInfoObj={1}", this, remoteCallInfoObj);
			try
			{
				RemoteCallInfo remoteCallInfo = (RemoteCallInfo)remoteCallInfoObj;
				try
				{
					DeserializeMessageBottomHalf(remoteCallInfo);
				}
				catch (Exception deserializationEx)
				{
					remoteCallInfo.AsyncResult.Failed(deserializationEx);
					return;
				}
				Exception ex = remoteCallInfo.Response.Exception;
				if (ex != null && (remoteCallInfo.Flags & YaRpcRequestFlags.NoExceptionThrowing) == 0)
					remoteCallInfo.AsyncResult.Failed(ex);
				else
					remoteCallInfo.AsyncResult.Completed();
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Event("Exception occured (will be ignored): {0}", ex);
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.FinishPendingCallSlowPart");
			}
		}

		/// <summary>
		/// Completion of every send, request or response. A failed EndSend closes the connection
		/// abruptly, which finishes all pending calls with an error.
		/// </summary>
		protected virtual void TransportSendCallback(IAsyncResult asyncResult)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.TransportSendCallback", "this={0}, asyncResult={1}, asyncState={2}", this, asyncResult, asyncResult.AsyncState);
			try
			{
				// Finish sending on transport
				try
				{
					_transport.EndSend(asyncResult);
				}
				catch (Exception ex)
				{
					if (Log.Enabled)
						Log.Event("Exception occured (will be ignored, but connection will be closed): {0}", ex);

					// Close connection
					InternalClose(false, true, "The connection has failed: " + ex.Message);
				}
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.TransportSendCallback");
			}
		}

		/// <summary>
		/// Runs one incoming request on whatever thread was chosen. It points the thread-static
		/// context at this call, so any RemoteCall made by the method nests under it. It restores
		/// the previous context afterwards, which matters when this runs on a blocked caller thread
		/// inside InternalRemoteCall, whose own context must survive.
		/// </summary>
		protected void ExecuteRequest(object localCallInfoObj)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.ExecuteRequest", "this={0}, localCallInfoObj={1}", this, localCallInfoObj);
			LocalCallInfo localCallInfo = (LocalCallInfo)localCallInfoObj;
			bool isAsync = (localCallInfo.MethodDefinition.Flags & YaRpcMethodFlags.Asynchronous) != 0;

			// Remember thread context
			Guid savedCausalCallGuid = _causalCallGuid;
			IYaRpcConnection savedCausalConnection = _causalConnection;

			try
			{
				DeserializeMessageBottomHalf(localCallInfo);

				// Set thread context
				_causalCallGuid = localCallInfo.CallGuid;
				_causalConnection = localCallInfo.Connection;

				// Execute request
				if (isAsync)
				{
					if (_managerExecuteRequestCallback == null)
						Interlocked.Exchange(ref _managerExecuteRequestCallback, ManagerExecuteRequestCallback);
					// For async methods the context covers only the Begin call;
					// ManagerExecuteRequestCallback sends the response later.
					localCallInfo.AsyncResult = localCallInfo.Remotable.BeginExecuteRequest(localCallInfo.Request, this, _managerExecuteRequestCallback, localCallInfo);
				}
				else
				{
					YaRpcResponse response = localCallInfo.Remotable.ExecuteRequest(localCallInfo.Request, this);

					// Send response
					SendResponse(localCallInfo, response);
				}

				// Restore thread context
				_causalCallGuid = savedCausalCallGuid;
				_causalConnection = savedCausalConnection;
			}
			catch (Exception ex)
			{
				// Restore thread context
				_causalCallGuid = savedCausalCallGuid;
				_causalConnection = savedCausalConnection;

				if (Log.Enabled)
					Log.Event("Exception occured (will be treated as a response): {0}", ex);
				// A failure becomes the call's response unless a response was already sent.
				if (localCallInfo.ResponseAlreadySent != 0 || !SendResponse(localCallInfo, new YaRpcResponse(ex)))
				{
					if (Log.Enabled)
						Log.Event("Response was already sent, exception will be ignored.");
				}
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.ExecuteRequest");
			}
		}

		/// <summary>
		/// Requires AsyncState to be the LocalCallInfo passed to BeginExecuteRequest. Without it
		/// there is no call to answer, so the exception is rethrown.
		/// </summary>
		protected void ManagerExecuteRequestCallback(IAsyncResult asyncResult)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.ManagerExecuteRequestCallback", "this={0}, asyncResult={1}", this, asyncResult);
			LocalCallInfo asyncLocalCallInfo = null;
			try
			{
				if (asyncResult == null)
					throw new ArgumentNullException("asyncResult");

				object asyncState = asyncResult.AsyncState;
				asyncLocalCallInfo = asyncState as LocalCallInfo;
				if (asyncLocalCallInfo == null)
					throw new ArgumentException("Original user state object was not supplied via IAsyncResult.AsyncState (was '" + Utils.ObjectToString(asyncState) + "').", "asyncResult");
				if (Log.Enabled)
					Log.Event("LocalCallInfo extracted: {0}", asyncLocalCallInfo);

				YaRpcResponse response = asyncLocalCallInfo.Remotable.EndExecuteRequest(asyncResult);

				SendResponse(asyncLocalCallInfo, response);
			}
			catch (Exception ex)
			{
				if (asyncLocalCallInfo != null)
				{
					if (Log.Enabled)
						Log.Event("Exception occured (will be treated as a response): {0}", ex);

					SendResponse(asyncLocalCallInfo, new YaRpcResponse(ex));
					return;
				}
				if (Log.Enabled)
					Log.Exception(ex);
				throw;
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.ManagerExecuteRequestCallback");
			}
		}

		/// <summary>
		/// Sends at most one response per local call, using CompareExchange on ResponseAlreadySent.
		/// Returns false when a response was already sent or when sending failed.
		/// </summary>
		protected bool SendResponse(LocalCallInfo localCallInfo, YaRpcResponse response)
		{
			if (Log.Enabled)
				Log.Enter("YaRpcConnectionBase.SendResponse", "this={0}, localCallInfo={1}, response={2}", this, localCallInfo, response);
			try
			{
				// Check if response has already been sent
				int responseAlreadySent = Interlocked.CompareExchange(ref localCallInfo.ResponseAlreadySent, 1, 0);
				if (responseAlreadySent != 0)
				{
					if (Log.Enabled)
						Log.Event("Response has already been sent.");
					return false;
				}

				// Remove nested-call TO itself
				if (localCallInfo.NestedTo != null)
				{
					RemoteCallInfo remoteCallInfo = localCallInfo.NestedTo;
					// The parent's slot is cleared only if it still holds this call, so the
					// blocked caller can finish or take the next nested request.
					lock (remoteCallInfo)
						if (ReferenceEquals(remoteCallInfo.NestedCall, localCallInfo))
							Interlocked.Exchange(ref remoteCallInfo.NestedCall, null);
				}

				// Remove call from call-stacks
				lock (_callStacks)
					_callStacks.RemoveCall(false, this, localCallInfo.CallGuid);

				// Remove internal exception details before serializing message
				YaRpcSmartStream stream;
				// At most two passes. If a normal response fails to serialize, it is replaced by a
				// fault and tried again; if a fault fails, the exception is rethrown and the
				// connection closes. Hiding runs at the top of each pass, so the substituted fault
				// is hidden too when HideRemoteExceptionDetails is set.
				while (true)
				{
					// Unfortunately I cannot find some faster method - there is no way how to determine type
					// of the exception when looking from exception handler the other way...
					if (YaRpcManager.HideRemoteExceptionDetails && response.Exception != null)
					{
						if (Log.Enabled)
							Log.Event("Removing exception details from the response.");
						response.Exception =
							new YaRpcException("An exception occured while dispatching or executing the remote call. " +
							"Server configuration does not permit to show any exception details.");
					}

					// Serialize and send response
					stream = new YaRpcSmartStream();
					try
					{
						SerializeMessage(response, localCallInfo, stream);
						break;
					}
					catch (Exception ex)
					{
						if (Log.Enabled)
							Log.Event("The serialization of response message thrown an exception: {0}", ex);

						// Try to replace return message with some fault message and try it again
						if (response.Exception == null)
						{
							if (Log.Enabled)
								Log.Event("It was a non-fault message, trying to serialize fault-message...");
							response.Exception = new YaRpcException("Serialization of response message failed.", ex);
							continue;
						}

						if (Log.Enabled)
							Log.Event("It was an fault-message, rethrowing exception...");
						throw;
					}
				}

				if (_transportSendCallback == null)
					Interlocked.Exchange(ref _transportSendCallback, TransportSendCallback);
				// The LocalCallInfo becomes the send's AsyncState, as the RemoteCallInfo does for
				// requests.
				_transport.BeginSend(stream, _transportSendCallback, localCallInfo);
				return true;
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Event("Sending of response thrown an exception (will be ignored), connection will be closed: {0}", ex);

				// Close connection, there was big problem
				InternalClose(false, true, "The connection has failed: Transport message could not be serialized or sent. " + ex.Message);

				// The connection has been closed abruptly before this false is returned.
				return false;
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("YaRpcConnectionBase.SendResponse");
			}
		}

		/// <summary>
		/// The timer fires once on a pool thread. If the response already won, Finished or the
		/// failed removal turns this into a no-op.
		/// </summary>
		protected void TimeoutTimerCallback(object state)
		{
			if (Log.Enabled)
				Log.Enter("TimeoutTimerCallback", "state={0}", state);
			try
			{
				RemoteCallInfo remoteCallInfo = (RemoteCallInfo)state;
				Exception timeoutException = new YaRpcRemoteCallTimeoutException();
				YaRpcResponse response = new YaRpcResponse(timeoutException);
				FinishPendingCall(remoteCallInfo, true, response, null);
			}
			catch (Exception ex)
			{
				if (Log.Enabled)
					Log.Event("Exception occured (will be ignored): {0}", ex);
			}
			finally
			{
				if (Log.Enabled)
					Log.Exit("TimeoutTimerCallback");
			}
		}

		void IDisposable.Dispose()
		{
			// Disposing closes abruptly and notifies the manager.
			InternalClose(false, true, "The connection object has been disposed.");
		}

		#endregion

		// -----------------------------------------------------------------------

		#region Protected structures

		[Flags]
		protected enum MessageReceivingActionFlags : byte
		{
			None					= 0,
			/// <summary>
			/// Set when the stream holds one complete message ready for HandleReceivedMessage.
			/// </summary>
			DispatchReceivedMessage	= 0x01,
			/// <summary>
			/// Tells the loop to read and discard IgnoreBytes; this flag is checked before
			/// ReceiveNextData.
			/// </summary>
			IgnoreSubsequentData	= 0x02,
			/// <summary>
			/// Asks for the next receive, between ReceiveMinBytes and ReceiveMaxBytes.
			/// </summary>
			ReceiveNextData			= 0x04,
			/// <summary>
			/// The last ExcessBytes of the completed stream already belong to the next message.
			/// </summary>
			DataExcess				= 0x08,
		}

		/// <summary>
		/// Filled by ControlMessageReceiving on each pass and read by TransportReceiveCallback.
		/// </summary>
		protected class MessageReceivingAction
		{
			public MessageReceivingActionFlags Flags;

			public int ReceiveMinBytes;
			public int ReceiveMaxBytes;

			public int IgnoreBytes;

			public int ExcessBytes;
		}

		/// <summary>
		/// State of one outgoing call, shared by the caller, the receive path, the timer and close;
		/// it is also the lock object for Finished and NestedCall.
		/// </summary>
		protected class RemoteCallInfo
		{
			// From RemoteCall
			public Guid CallGuid;
			public YaRpcConnectionBase Connection;
			public IList<YaRpcValueDefinition> InputsDefinition;
			public IList<YaRpcValueDefinition> OutputsDefinition;
			public YaRpcRequestFlags Flags;
			public Timer TimeoutTimer;

			// From SendMessage
			public long MessageSize;

			// Response
			public Guid NestedToCallGuid;
			/// <summary>
			/// Exactly one of AsyncResult and CallerBlock is set, depending on whether the call is
			/// async.
			/// </summary>
			internal YaRpcAsyncResult AsyncResult;
			public EventWaitHandle CallerBlock;
			/// <summary>
			/// Incoming request handed to the blocked caller thread; null when none is pending.
			/// </summary>
			public LocalCallInfo NestedCall;
			/// <summary>
			/// Only set under this object's lock, and once true the call is never completed again.
			/// </summary>
			public bool Finished;
			public YaRpcSmartStream ResponseMessageStream;
			public YaRpcResponse Response;

			public override string ToString()
			{
				return string.Format(
					"RemoteCallInfo[CallGuid={0},Connection={1},NestedToCallGuid={2},NestedCall.CallGuid={3},Finished={4},Response={5}]",
					CallGuid,
					Connection,
					NestedToCallGuid,
					NestedCall != null ? (object)NestedCall.CallGuid : "?",
					Finished,
					Response);
			}
		}

		/// <summary>
		/// State of one incoming request, from deserialization until its single response.
		/// </summary>
		protected class LocalCallInfo
		{
			public Guid CallGuid;
			public YaRpcConnectionBase Connection;
			public YaRpcSmartStream RequestMessageStream;

			public YaRpcRequest Request;
			internal Guid NestedToCallGuid;
			internal IYaRpcRemotable Remotable;
			public YaRpcMethodDefinition MethodDefinition;
			internal IYaRpcWorker Worker;

			internal RemoteCallInfo NestedTo;
			
			/// <summary>
			/// An int so SendResponse can switch it from 0 to 1 with CompareExchange.
			/// </summary>
			internal int ResponseAlreadySent;

			internal IAsyncResult AsyncResult;

			public override string ToString()
			{
				return string.Format("LocalCallInfo[CallGuid={0},Connection={1},ObjectKey={2},MethodKey={3},NestedTo.CallGuid={4}]",
					CallGuid,
					Connection,
					Request != null ? Request.ObjectKey : "?",
					Request != null ? Request.MethodKey : "?",
					NestedTo != null ? (object)NestedTo.CallGuid : "?");
			}
		}

		#endregion
	}
}
