/*
 * Base for typed proxies: a derived class calls the protected YaRpcRemoteCall methods with a
 * method key and arguments. Each call is checked against the method definition found for the
 * derived type, packed into a YaRpcRequest and sent over the proxy's connection. Connection,
 * object key and timeout can be replaced at any time, and each call copies the connection and
 * object key into locals first.
 */
using System;
using System.Reflection;

using YaRpc.Core;


namespace YaRpc.Tools
{
  public abstract class YaRpcProxy
  {
    private IYaRpcConnection _connection;
    private string _objectKey;
    /// <summary>
    /// The timeout is kept as ticks in a long so the setter can replace it with one atomic
    /// Interlocked.Exchange; it is zero until set.
    /// </summary>
    private long _timeOutTicks;


    /// <summary>
    /// Leaves the connection and object key null; they must be set before the first call, or the
    /// call throws InvalidOperationException.
    /// </summary>
    public YaRpcProxy()
    {
    }


    public YaRpcProxy(IYaRpcConnection connection, string objectKey)
    {
      if (connection == null) throw new ArgumentNullException("connection");
      if (objectKey == null) throw new ArgumentNullException("objectKey");

      _connection = connection;
      _objectKey = objectKey;
    }


    public TimeSpan YaRpcTimeOut
    {
      get
      {
        return new TimeSpan(_timeOutTicks);
      }
      set
      {
        System.Threading.Interlocked.Exchange(ref _timeOutTicks, value.Ticks);
      }
    }


    public IYaRpcConnection YaRpcConnection
    {
      get
      {
        return _connection;
      }
      set
      {
        System.Threading.Interlocked.Exchange(ref _connection, value);
      }
    }


    public string YaRpcObjectKey
    {
      get
      {
        return _objectKey;
      }
      set
      {
        System.Threading.Interlocked.Exchange(ref _objectKey, value);
      }
    }


    public override string ToString()
    {
      return GetType().FullName + "(" + _connection + ":" + _objectKey + ")";
    }


    /// <summary>
    /// Sentinel returned when the method has no outputs, so a call with no return value can be told
    /// apart from one that returned null.
    /// </summary>
    private static readonly YaRpcProxyNoReturnValue _noReturnValue = new YaRpcProxyNoReturnValue();
    private class YaRpcProxyNoReturnValue
    {
      public override string ToString()
      {
        return "Remote method has no return value.";
      }
    }


    protected object YaRpcRemoteCall(string methodKey, params object[] args)
    {
      object[] outputs;
      _RemoteCall(methodKey, args, out outputs, false, null, null);
      if (outputs.Length == 0) return _noReturnValue;
      // Methods with several outputs need the overload that takes retValues.
      if (outputs.Length != 1) throw new InvalidOperationException("The remote call returned more than one value, but this overload of YaRpcRemoteCall() expects just one.");
      return outputs[0];
    }


    protected void YaRpcBeginRemoteCall(string methodKey, AsyncCallback callback, object state, params object[] args)
    {
      object[] outputs;
      // Outputs stay null on this path; completion is reported through the callback and state.
      _RemoteCall(methodKey, args, out outputs, true, callback, state);
    }


    protected void YaRpcRemoteCall(string methodKey, out object[] retValues, params object[] args)
    {
      _RemoteCall(methodKey, args, out retValues, false, null, null);
    }


    private void _RemoteCall(string methodKey, object[] inputs, out object [] outputs, bool async, AsyncCallback callback, object state)
    {
      string objectKey = _objectKey;
      IYaRpcConnection con = _connection;
      if (objectKey == null) throw new InvalidOperationException("The object key of the proxy object has not been set.");
      if (con == null) throw new InvalidOperationException("The connection to a remote host of the proxy object has not been set.");


      // Check proxy definition and inputs
      System.Type thisType = GetType();
      MethodDefinitionEx methodDef = YaRpcObjectExplorer.GetMethodDefinitionEx(thisType, methodKey, true);
      int inputsCount = inputs == null ? 0 : inputs.Length;
      // The argument count must equal the definition's input count; a null inputs array counts as
      // zero arguments.
      if (inputsCount != methodDef._inputsCount) throw new ArgumentException("The number of arguments supplied to YaRpcRemoteCall() method does not match the method definition (proxy's type: '"
        + thisType.FullName + "', method key: '" + methodDef.MethodKey + "', parameters supplied: " + inputsCount.ToString() + ", parameters expected: " + methodDef._inputsCount.ToString() + ").");
      for (int i = 0; i < inputsCount; i++)
      {
        object arg = inputs[i];
        Type argType = methodDef._inputs[i].Type;
        if (argType.IsValueType)
        {
          // A null is rejected for value-type parameters and accepted without a type check for
          // reference-type ones.
          if (arg == null) throw new ArgumentException("The argument supplied to YaRpcRemoteCall() cannot be null if the corresponding method's parameter is a value-type (proxy's type: '"
            + thisType.FullName + "', method key: '" + methodDef.MethodKey + "', parameter: " + (i + 1).ToString() + ", parameter type: '" + argType.FullName + "').");
        }
        else if (arg == null) continue;

        // The exact-type comparison is a fast path; IsInstanceOfType then accepts subclasses and
        // interface implementations, for example a string for an object parameter.
        if (arg.GetType() != argType && !argType.IsInstanceOfType(arg)) throw new ArgumentException("The type of argument supplied to YaRpcRemoteCall() does not match the method definition (proxy's type: '"
          + thisType.FullName + "', method key: '" + methodDef.MethodKey + "', parameter: " + (i + 1).ToString() + ", type expected '" + argType.FullName + "', type provided: '"
          + arg.GetType().FullName + "').");
      }


      YaRpcRequest call = new YaRpcRequest();
      call.Flags = methodDef._requestFlags;
      call.Inputs = inputs;
      call.InputsDefinition = methodDef.Inputs;
      call.MethodKey = methodKey;
      call.ObjectKey = objectKey;
      call.OutputsDefinition = methodDef.Outputs;
      call.Timeout = new TimeSpan(_timeOutTicks);


      if (!async)
      {
        YaRpcResponse ret = con.RemoteCall(call);
        Exception ex = ret.Exception;
        // A failed synchronous call surfaces by throwing the response's exception unchanged.
        if (ex != null) throw ex;
        outputs = ret.Outputs;
        return;
      }


      con.BeginRemoteCall(call, callback, state);
      outputs = null;
      return;
    }
  }
}
