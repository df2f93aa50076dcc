using System;
using System.Collections.Generic;
using System.Threading;

using YaRpc.Transports;
using YaRpc.Core;
using YaRpc.Tools;


namespace YaRpc.Connections.Inproc
{
	/// <summary>
	/// Connection to the objects registered in this process: requests go straight to the remotable,
	/// with no transport and no serialization. It is shared (see <see cref="Default"/>) and always open.
	/// </summary>
	public partial class YaRpcConnectionInproc: IYaRpcConnection
	{
		/// <summary>
		/// Private, so the only instance is Default, shared by the whole process.
		/// </summary>
		private YaRpcConnectionInproc()
		{
		}


		public static YaRpcConnectionInproc Default
		{
			get
			{
				return _default;
			}
		}


		public event EventHandler ConnectionClosed;


		private static YaRpcConnectionInproc _default = new YaRpcConnectionInproc();


		private object _tag;


		private WaitCallback _executeRequestCallback;
		private AsyncCallback _executeRequestDoneCallback;


		public YaRpcConnectionState State
		{
			get
			{
				return YaRpcConnectionState.Open;
			}
		}


		public bool IsServer
		{
			get
			{
				return false;
			}
		}


		public object Tag
		{
			get
			{
				return _tag;
			}
			set
			{
				// Exchange makes the new tag visible to other threads. Reads are plain.
				Interlocked.Exchange(ref _tag, value);
			}
		}


		/// <summary>
		/// Nothing to set up: the returned operation is already completed.
		/// </summary>
		public IAsyncResult BeginIntialize(IYaRpcTransport transport, IDictionary<string, object> parameters, AsyncCallback asyncCallback, object asyncState)
		{
			YaRpcAsyncResult asyncResult = new YaRpcAsyncResult(asyncCallback, asyncState);
			asyncResult.Completed();
			return asyncResult;
		}


		public void EndInitialize(IAsyncResult asyncResult)
		{
			YaRpcAsyncResult.GetFrom(asyncResult).End();
		}


		/// <summary>
		/// Executes the request on the caller's thread. As with YaRpcConnectionBase, a failure (unknown object
		/// or method, exception of the method) is thrown as YaRpcRemoteCallException unless the request
		/// has the NoExceptionThrowing flag; then it is left in the response.
		/// </summary>
		public YaRpcResponse RemoteCall(YaRpcRequest request)
		{
			// A null request throws here, outside the catch, so it is not turned into a response.
			if (request == null)
				throw new ArgumentNullException("request");

			YaRpcResponse response;
			try
			{
				IYaRpcRemotable remotable;
				YaRpcMethodDefinition methodDefinition = FindMethod(request, out remotable);
				// An asynchronous method is still awaited here: End blocks the caller until it is
				// done.
				if ((methodDefinition.Flags & YaRpcMethodFlags.Asynchronous) != 0)
					response = remotable.EndExecuteRequest(remotable.BeginExecuteRequest(request, this, null, null));
				else
					response = remotable.ExecuteRequest(request, this);
			}
			catch (Exception ex)
			{
				// Lookup and execution failures both become the response, so NoExceptionThrowing
				// governs all of them below.
				response = new YaRpcResponse(ex);
			}

			Exception exception = GetExceptionToThrow(request, response);
			if (exception != null)
				throw exception;
			return response;
		}


		/// <summary>
		/// Executes the request on the thread pool (a synchronous method) or through the remotable's
		/// BeginExecuteRequest (an asynchronous method).
		/// </summary>
		public IAsyncResult BeginRemoteCall(YaRpcRequest request, AsyncCallback callback, object state)
		{
			if (request == null)
				throw new ArgumentNullException("request");

			YaRpcAsyncResult asyncResult = new YaRpcAsyncResult(callback, state);
			asyncResult.TrackSynchronousCompletion(false);
			CallInfo callInfo = new CallInfo();
			callInfo.Request = request;
			callInfo.AsyncResult = asyncResult;
			// Attached before any work starts, so even a call that finishes at once leaves its
			// CallInfo for EndRemoteCall.
			asyncResult.Tag = callInfo;

			try
			{
				YaRpcMethodDefinition methodDefinition = FindMethod(request, out callInfo.Remotable);
				if ((methodDefinition.Flags & YaRpcMethodFlags.Asynchronous) != 0)
				{
					// Made once and reused. If two threads race, both create equal delegates and
					// either one works.
					if (_executeRequestDoneCallback == null)
						Interlocked.Exchange(ref _executeRequestDoneCallback, ExecuteRequestDone);
					// callInfo is passed as the state, which ExecuteRequestDone reads back.
					callInfo.Remotable.BeginExecuteRequest(request, this, _executeRequestDoneCallback, callInfo);
				}
				else
				{
					if (_executeRequestCallback == null)
						Interlocked.Exchange(ref _executeRequestCallback, ExecuteRequest);
					ThreadPool.QueueUserWorkItem(_executeRequestCallback, callInfo);
				}
			}
			catch (Exception ex)
			{
				// A failure to find or start the method completes the call with the error response
				// instead of throwing from BeginRemoteCall.
				FinishCall(callInfo, new YaRpcResponse(ex));
			}
			return asyncResult;
		}


		public YaRpcResponse EndRemoteCall(IAsyncResult asyncResult)
		{
			YaRpcAsyncResult asyncResultObj = YaRpcAsyncResult.GetFrom(asyncResult);
			asyncResultObj.End(); // for handling exceptions...
			CallInfo callInfo = (CallInfo)asyncResultObj.Tag;
			return callInfo.Response;
		}


		/// <summary>
		/// There is no timeout timer to reset.
		/// </summary>
		public void KeepAlive()
		{
		}


		/// <summary>
		/// There is no remote side: nothing to measure.
		/// </summary>
		public TimeSpan Ping()
		{
			return TimeSpan.Zero;
		}


		/// <summary>
		/// The in-process connection has no link and is shared by the whole process: it stays open.
		/// </summary>
		public bool Close(bool fairly)
		{
			return true;
		}


		/// <summary>
		/// See <see cref="Close"/>.
		/// </summary>
		public void Dispose()
		{
		}


		/// <summary>
		/// Finds the registered remotable and the method of the request; fails with the errors
		/// YaRpcConnectionBase answers with.
		/// </summary>
		private YaRpcMethodDefinition FindMethod(YaRpcRequest request, out IYaRpcRemotable remotable)
		{
			// Checks run in this order: null object key, unregistered object, null method key,
			// GetMethodDefinition throwing, unknown method.
			string objectKey = request.ObjectKey;
			if (objectKey == null)
				throw new YaRpcException("Object key cannot be null.");
			remotable = YaRpcManager.GetRegisteredObject(objectKey);
			if (remotable == null)
				throw new YaRpcException("The remotable object was not found (object '" + objectKey + "').");

			string methodKey = request.MethodKey;
			if (methodKey == null)
				throw new YaRpcException("Method key cannot be null.");
			YaRpcMethodDefinition methodDefinition;
			IYaRpcWorker worker;
			try
			{
				methodDefinition = remotable.GetMethodDefinition(methodKey, this, out worker);
			}
			catch (Exception ex)
			{
				throw new YaRpcException("Remotable object's GetMethodDefinition() method thrown an exception (object '" + objectKey + "', method '" + methodKey + "').", ex);
			}
			if (methodDefinition == null)
				throw new YaRpcException("The remotable object does not know the method (object '" + objectKey + "', method '" + methodKey + "').");
			return methodDefinition;
		}


		private void ExecuteRequest(object callInfoObj)
		{
			CallInfo callInfo = (CallInfo)callInfoObj;
			YaRpcResponse response;
			try
			{
				response = callInfo.Remotable.ExecuteRequest(callInfo.Request, this);
			}
			catch (Exception ex)
			{
				response = new YaRpcResponse(ex);
			}
			FinishCall(callInfo, response);
		}


		private void ExecuteRequestDone(IAsyncResult asyncResult)
		{
			CallInfo callInfo = (CallInfo)asyncResult.AsyncState;
			YaRpcResponse response;
			try
			{
				response = callInfo.Remotable.EndExecuteRequest(asyncResult);
			}
			catch (Exception ex)
			{
				response = new YaRpcResponse(ex);
			}
			FinishCall(callInfo, response);
		}


		private static void FinishCall(CallInfo callInfo, YaRpcResponse response)
		{
			// Response is set before completing, so a waiter woken by Completed or Failed finds it
			// already set.
			callInfo.Response = response;
			Exception exception = GetExceptionToThrow(callInfo.Request, response);
			if (exception != null)
				callInfo.AsyncResult.Failed(exception);
			else
				callInfo.AsyncResult.Completed();
		}


		/// <summary>
		/// Any failure reaches callers as a YaRpcRemoteCallException, and one already of that type
		/// is not wrapped again. Null means the response is returned as is.
		/// </summary>
		private static Exception GetExceptionToThrow(YaRpcRequest request, YaRpcResponse response)
		{
			Exception exception = response.Exception;
			if (exception == null || (request.Flags & YaRpcRequestFlags.NoExceptionThrowing) != 0)
				return null;
			if (!(exception is YaRpcRemoteCallException))
				exception = new YaRpcRemoteCallException(exception);
			return exception;
		}


		/// <summary>
		/// Fields rather than properties, so Remotable can be filled as an out argument of
		/// FindMethod.
		/// </summary>
		private class CallInfo
		{
			public YaRpcRequest Request;
			public IYaRpcRemotable Remotable;
			public YaRpcAsyncResult AsyncResult;
			public YaRpcResponse Response;
		}
	}
}
