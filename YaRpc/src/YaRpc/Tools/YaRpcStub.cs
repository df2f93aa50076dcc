using System;
using System.Text;
using System.Threading;

using YaRpc.Core;
using YaRpc.InternalUtils;

namespace YaRpc.Tools
{
	/// <summary>
	/// This class implements the basic architecture of YaRpc stubs.
	/// </summary>
	public class YaRpcStub: IYaRpcRemotable
	{
		//***************************************************************************
		// Internal variables declaration

		private static readonly Object THIS = new Object();

		private Object  _remotable;
		private Type    _type;
		private String  _objectKey;

		// Worker is not used by stubs, but is it provided as a convenience
		// to allow users to more easily associate a worker. Users are not
		// required to use this worker.
		private IYaRpcWorker    _worker;

		// This is initialized lazily, the first time BeginExecuteRequest()
		// needs it. If two threads get there simultaneously, both may create
		// a delegate, but only the last one exchanged in is kept.
		private AsyncCallback   _asyncMethodCallback;

		//***************************************************************************
		// Constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		public YaRpcStub():
            this(YaRpcManager.NewObjectKey(), YaRpcStub.THIS)
        {
        }

        /// <summary>
        /// This constructor also checks for a valid objectKey.
        /// </summary>
        public YaRpcStub(String objectKey):
            this(objectKey, THIS)
        {
        }

		/// <summary>
		/// This constructor allows you to create a stub that is overriding
		/// another target class than the one it inherits from.
		/// </summary>
        public YaRpcStub( String objectKey, Object remotable )
        {
			if (objectKey == null)
				throw new System.ArgumentNullException("objectKey");

			if (remotable == null)
				throw new System.ArgumentNullException("remotable");

			// `this` cannot be passed from a constructor initializer, so the THIS marker stands
			// for the stub itself and is replaced here.
			if (object.ReferenceEquals(remotable, YaRpcStub.THIS))
				_remotable = this;
			else
				_remotable = remotable;

			// Methods are resolved on the runtime type of the remotable, fixed at construction.
			_type = _remotable.GetType();
			_objectKey = objectKey;
		}


		//***************************************************************************
		// Public methods

		/// <summary>
		/// This method registers this stub into the YaRpcManager
		/// object dictionary, using stub's "objectKey" as the key value.
		/// </summary>
		public Boolean RegisterToYaRpc()
		{
			return YaRpcManager.RegisterObject(_objectKey, this);
		}

		/// <summary>
		/// This method unregisters this stub from the YaRpcManager
		/// object dictionary, using stub's "objectKey" as the key value.
		/// </summary>
		public Boolean UnregisterFromYaRpc()
		{
			return YaRpcManager.UnregisterObject(this);
		}


		//***************************************************************************
		// Class interface

        public IYaRpcWorker Worker
        {
            get { return _worker; }
            set { Interlocked.Exchange(ref _worker, value); }
        }

        public Object Remotable
        {
            get { return _remotable; }
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder(100);

            Object remotable = _remotable;
            bool referenceEquals = object.ReferenceEquals(remotable, this);

            sb.Append("YaRpcStub[");

            if (!referenceEquals)
            {
                sb.Append("remotable=");
                sb.Append(remotable.ToString());
                sb.Append(", ");
            }

            sb.Append("type=");
            sb.Append(_type.FullName);
            sb.Append(", objectKey=");
            sb.Append(_objectKey);
            sb.Append("]");

            return sb.ToString();
        }


        /// <summary>
        /// Gets this YaRpc object's ID (a.k.a. "alias").
        /// </summary>
        public String ObjectKey
        {
            get { return _objectKey; }
        }


        /// <summary>
        /// This method gets the YaRpcMethodDefinition for a method, or null
        /// if the method was not found.
        /// This method is used by YaRpcConnections.
        /// </summary>
        public YaRpcMethodDefinition GetMethodDefinition(
            String methodKey, IYaRpcConnection connection,
            out IYaRpcWorker worker)
        {
            // The worker is handed back as stored, possibly null.
            worker = _worker;
            // Returns null for an unknown key but throws if the type failed exploration.
            return YaRpcObjectExplorer.GetMethodDefinition(_type, methodKey);
        }


        /// <summary>
        /// This method executes a synchronous YaRpc stub.
        /// This method is declared on the IYaRpcRemotable interface in order to
        /// allow YaRpcConnections to execute YaRpc stubs in a distributed environment.
        /// It is *called* by YaRpcConnections and takes the responsibility of invoking the
        /// right stub method based on the YaRpcRequest received.
        /// </summary>
        public YaRpcResponse ExecuteRequest(
            YaRpcRequest request, IYaRpcConnection connection)
        {
            using (Log.Scope("YaRpcStub.ExecuteRequest",
                "this={0}, request={1}, connection={2}", this, request, connection))
            {
                try
                {
                    if (request == null)
                        throw new ArgumentNullException("request");

                    // Here we assume that the caller has already validated 
                    // the methodKey, and that it exists.
                    String mk = request.MethodKey;
                    if (mk == null)
                        throw ThrowHelper.Stub_MethodKeyNull();

                    MethodDefinitionEx mde = YaRpcObjectExplorer.GetMethodDefinitionEx(
                        _type, mk, true);

                    // Validate if caller has used the invocation method properly
                    if ((mde.Flags & YaRpcMethodFlags.Asynchronous) != 0)
                        throw new System.InvalidOperationException((
        "The '" + mk + "' method is asynchronous, thus" +
                            " it must be invoked using BeginExecuteRequest() instead."));

                    // Get request inputs
                    Object[] yarpcInputs = request.Inputs;
                    // A null input list is treated as no arguments.
                    if (yarpcInputs == null)
                        yarpcInputs = Utils.EMPTY_OBJECT_ARRAY;

                    // Validate the inputs count
                    if (yarpcInputs.Length != mde._inputsCount)
                        throw ThrowHelper.Stub_InputsCountNotValid(
                            _type, mde._methodInfo,
                            yarpcInputs.Length, mde._inputsCount);

                    // Get method invoking inputs
                    Object[] inputs;
                    // Out parameters get no value from the caller, so a full-length argument array
                    // is built with null in their slots. Example: (int a, out string b, ref int c)
                    // has descriptors Input, Output, ByRef; inputs [a, c] become arguments [a,
                    // null, c]. Trailing out slots stay null once the inputs run out.
                    if (mde._hasOutOnlyParams)
                    {
                        inputs = new Object[mde._paramDescs.Length];
                        int j = 0;
                        for (int i = 0; i < yarpcInputs.Length; j++)
                        {
                            if (mde._paramDescs[j] != ParamDescriptor.Output)
                                inputs[j] = yarpcInputs[i++];
                        }
                    }
                    else
                        inputs = yarpcInputs;

                    // Invoke the method
                    Object result = mde._methodInfo.Invoke(_remotable, inputs);

                    // Build YaRpcResponse
                    int outputsCount = mde._outputsCount;
                    if (outputsCount == 0)
                        return new YaRpcResponse(Utils.EMPTY_OBJECT_ARRAY);
                    
                    // Invoke has written ref and out results back into the argument array; with no
                    // out-only parameters that array is request.Inputs itself.
                    Object[] outputs = new Object[outputsCount];
                    int k = 0;
                    if (mde._hasReturnValue)
                    {
                        outputs[0] = result;
                        k = 1;
                    }
                    // Outputs are the return value, then each non-Input parameter in declaration
                    // order, matching the explorer's output definitions. For the example above
                    // with an int return: [result, b, c].
                    for (int i = 0; k < outputsCount; i++)
                    {
                        if (mde._paramDescs[i] != ParamDescriptor.Input)
                            outputs[k++] = inputs[i];
                    }
                    return new YaRpcResponse(outputs);
                }
                catch (Exception ex)
                {
                    if (Log.Enabled)
                        Log.Exception(ex);
                    // The invoked method's own exception is rethrown with its original stack trace
                    // instead of the reflection wrapper.
                    if (ex is System.Reflection.TargetInvocationException)
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }
        }


        /// <summary>
        /// This method begins the execution of an asynchronous YaRpc stub.
        /// This method is declared on the IYaRpcRemotable interface in order to
        /// allow YaRpcConnections to execute YaRpc stubs in a distributed environment.
        /// It is *called* by YaRpcConnections and takes the responsibility of invoking the
        /// right stub method based on the YaRpcRequest received.
        /// </summary>
        public IAsyncResult BeginExecuteRequest(
            YaRpcRequest request, IYaRpcConnection connection,
            AsyncCallback callback, Object state)
        {
            using (Log.Scope("YaRpcStub.BeginExecuteRequest",
                "this={0}, request={1}, connection={2}, callback={3}, state={4}",
                this, request, connection, callback, state))
            {
                try
                {
                    if (request == null)
                        throw new System.ArgumentNullException("request");

                    // Here we assume that the caller has already validated 
                    // the methodKey, and that it exists.
                    String mk = request.MethodKey;
                    if (mk == null)
                        throw ThrowHelper.Stub_MethodKeyNull();

                    MethodDefinitionEx mde = YaRpcObjectExplorer.GetMethodDefinitionEx(
                        _type, mk, true);

                    // Validate if caller has used the invocation method properly
                    if ((mde.Flags & YaRpcMethodFlags.Asynchronous) == 0)
                        throw new System.InvalidOperationException((
        "The '" + mk + "' method is synchronous, thus" +
                            " it must be invoked using ExecuteRequest() instead."));

                    // Get request inputs
                    Object[] inputs = request.Inputs;
                    if (inputs == null)
                        inputs = Utils.EMPTY_OBJECT_ARRAY;

                    // Validate the inputs count
                    if (inputs.Length != mde._inputsCount)
                        throw ThrowHelper.Stub_InputsCountNotValid(
                            _type, mde._methodInfo,
                            inputs.Length, mde._inputsCount);

                    // Build YaRpcAsyncResult and method invocation inputs
                    YaRpcAsyncResult ar = new YaRpcAsyncResult(callback, state, mde);
                    if (_asyncMethodCallback == null)
                        Interlocked.Exchange(ref _asyncMethodCallback, new System.AsyncCallback(AsyncMethodCallback));

                    // Arguments are the request inputs followed by the stub's callback and the
                    // YaRpcAsyncResult as state; the caller's callback and state travel inside
                    // that result.
                    Object[] innerInputs = new Object[mde._inputsCount+2];
                    for (int i = 0; i < inputs.Length; i++)
                        innerInputs[i] = inputs[i];
                    innerInputs[mde._inputsCount] = _asyncMethodCallback;
                    // The Begin method must pass this state on to its IAsyncResult, since
                    // AsyncMethodCallback recovers the result from AsyncState.
                    innerInputs[mde._inputsCount+1] = ar;

                    // Invoke the method
                    mde._methodInfo.Invoke(_remotable, innerInputs);

                    // Return the async result
                    return ar;
                }
                catch (Exception ex)
                {
                    if (Log.Enabled)
                        Log.Exception(ex);
                    if (ex is System.Reflection.TargetInvocationException)
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }
        }


        /// <summary>
        /// This is the real callback assigned to the called stub method.
        /// </summary>
        private void AsyncMethodCallback(IAsyncResult asyncResult)
        {
            YaRpcAsyncResult ar = null;

            using (Log.Scope("YaRpcStub.AsyncMethodCallback",
                "this={0}, asyncResult={1}", this, asyncResult))
            {
                try
                {
                    // Relies on the Begin method passing the state argument through unchanged;
                    // anything else fails the cast and is rethrown, because ar is still null.
                    ar = (YaRpcAsyncResult) asyncResult.AsyncState;
                    ar.TrackSynchronousCompletion(asyncResult.CompletedSynchronously);

                    // This pattern is needed to avoid Tag become null, when
                    // the user-callback is being called
                    YaRpcResponse response = new YaRpcResponse();

                    // This will validate if the callback was called twice
                    Object previousTag = ar.ExchangeTag(response);
                    // Before the first callback the tag is the method definition; a repeated
                    // callback finds the response instead.
                    if (!(previousTag is MethodDefinitionEx))
                    {
                        // Cleared so the error goes to whoever invoked the callback rather than
                        // into a result that was already completed.
                        ar = null;
                        throw new YaRpcException((
        "Callback has been invoked twice, or the asyncResult parameter is not valid."));
                    }

                    MethodDefinitionEx mde = (MethodDefinitionEx) previousTag;

                    // Call EndMethod()
                    Object[] endMethodInputs = new Object[mde._outputsCount + (mde._hasReturnValue ? 0 : 1)];
                    endMethodInputs[0] = asyncResult;
                    Object retVal = mde._endMethodInfo.Invoke(_remotable, endMethodInputs);

                    // Build YaRpcResponse
                    if (mde._outputsCount == 0)
                        response.Outputs = Utils.EMPTY_OBJECT_ARRAY;
                    else
                    {
                        Object[] outputs = new Object[mde._outputsCount];
                        int j = 0;
                        if (mde._hasReturnValue)
                        {
                            outputs[0] = retVal;
                            j = 1;
                        }
                        // Out values start at index 1, after the IAsyncResult.
                        for (int i = 1; j < outputs.Length; i++)
                        {
                            outputs[j] = endMethodInputs[i];
                            j++;
                        }
                        response.Outputs = outputs;
                    }

                    // This is the last action
                    ar.Completed();
                }
                catch (Exception ex)
                {
                    if (Log.Enabled)
                        Log.Event("Exception occured (will be delegated to" +
                            " user callback): {0}", ex);

                    // Once ar is known, the failure is stored for EndExecuteRequest to rethrow,
                    // with the reflection wrapper removed first.
                    if (ar != null)
                        ar.Failed(ex is System.Reflection.TargetInvocationException ? ex.InnerException : ex);
                    else
                        throw;
                }
            }
        }


        /// <summary>
        /// This method ends the execution of an asynchronous YaRpc stub.
        /// This method is declared on the IYaRpcRemotable interface in order to
        /// allow YaRpcConnections to execute YaRpc stubs in a distributed environment.
        /// It is *called* by YaRpcConnections and takes the responsibility of
        /// generating a YaRpcResponse to any client who asynchronously invoked
        /// this YaRpc stub.
        /// </summary>
        public YaRpcResponse EndExecuteRequest(IAsyncResult asyncResult)
        {
            using (Log.Scope("YaRpcStub.EndExecuteRequest",
                "this={0}, asyncResult={1}", this, asyncResult))
            {
                try
                {
                    YaRpcAsyncResult ar = YaRpcAsyncResult.GetFrom(asyncResult);
                    ar.End();   // will throw if the async operation threw
                    // After completion the tag holds the response built in AsyncMethodCallback.
                    return (YaRpcResponse) ar.Tag;
                }
                catch (Exception ex)
                {
                    if (Log.Enabled)
                        Log.Exception(ex);
                    throw;
                }
            }
        }


        //***************************************************************************
    }
}
