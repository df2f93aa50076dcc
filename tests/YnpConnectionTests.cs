/*
 * Tests the YNP connection with a plain Worker object served through a YaRpcStub, along with the
 * registry, protocol, logging and serializer state that YaRpcManager and YaRpcNativeSerializer
 * hold statically. WorkerServer starts a listener that records the accepted server-side
 * connection, registers the Worker under a fresh key, and connects a WorkerProxy to it. The tests
 * cover begin/end calls, asynchronously served methods, remote errors and timeouts, calls nested
 * back through the calling connection, a serialization surrogate, closing from either side, and
 * the manager's internal tables, some read by reflection. Static settings a test changes are
 * restored in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using YaRpc.Connections;
using YaRpc.Connections.Native;
using YaRpc.Core;
using YaRpc.Tools;

namespace YaRpc.Tests
{
  public class Money
  {
    public decimal Amount;
  }

  public class MoneySurrogate : IYaRpcNativeSerializationSurrogate
  {
    /// <summary>
    /// Returning false for any other type leaves that value to the serializer's other handling. For
    /// Money only the decimal Amount is written, and Deserialize reads it back in the same form.
    /// </summary>
    public bool Serialize(YaRpcNativeSerializationContext context, Type type, object obj)
    {
      if (type != typeof(Money))
        return false;
      YaRpcNativeSerializer.Serialize(context, ((Money)obj).Amount);
      return true;
    }

    public bool Deserialize(YaRpcNativeDeserializationContext context, Type type, out object obj)
    {
      obj = null;
      if (type != typeof(Money))
        return false;
      obj = new Money { Amount = YaRpcNativeSerializer.Deserialize<decimal>(context) };
      return true;
    }
  }

  /// <summary>A plain object served through <c>new YaRpcStub(key, remotable)</c>; calls back to its caller when asked.</summary>
  public class Worker
  {
    [YaRpcMethod]
    public int Fail(string message)
    {
      throw new InvalidOperationException(message);
    }

    [YaRpcMethod]
    public int Slow(int milliseconds)
    {
      Thread.Sleep(milliseconds);
      return milliseconds;
    }

    [YaRpcMethod]
    public Money Double(Money money)
    {
      return new Money { Amount = money.Amount * 2 };
    }

    /// <summary>Calls Nest(depth - 1) back on the connection the call came through, until depth is zero.</summary>
    [YaRpcMethod]
    public int Nest(string objectKey, int depth)
    {
      if (depth == 0)
        return 0;
      // ContextConnection is the connection the current call came in on, so the callback goes to
      // the caller, which must serve objectKey itself. Each level adds 1, so depth 5 returns 5.
      WorkerProxy back = new WorkerProxy(YaRpcConnectionBase.ContextConnection, objectKey);
      return back.Nest(objectKey, depth - 1) + 1;
    }

    [YaRpcMethod(Flags = YaRpcMethodFlags.Asynchronous)]
    public IAsyncResult BeginTwice(int value, AsyncCallback callback, object state)
    {
      // A new delegate is created per call, so EndTwice cannot hold it in a field; it recovers it
      // from the AsyncResult instead.
      Func<int, int> twice = v => 2 * v;
      return twice.BeginInvoke(value, callback, state);
    }

    /// <summary>
    /// The out parameter follows the return value in the response, so calling Twice with 21 yields
    /// the outputs {42, "twice"}.
    /// </summary>
    public int EndTwice(IAsyncResult asyncResult, out string text)
    {
      text = "twice";
      return ((Func<int, int>)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
    }

    [YaRpcMethod(Flags = YaRpcMethodFlags.Asynchronous)]
    public IAsyncResult BeginTouch(AsyncCallback callback, object state)
    {
      Action touch = () => { };
      return touch.BeginInvoke(callback, state);
    }

    public void EndTouch(IAsyncResult asyncResult)
    {
      ((Action)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
    }
  }

  public class WorkerProxy : YaRpcProxy
  {
    public WorkerProxy(IYaRpcConnection connection, string objectKey) : base(connection, objectKey) { }

    public object[] Call(string methodKey, params object[] args)
    {
      object[] outputs;
      YaRpcRemoteCall(methodKey, out outputs, args);
      return outputs;
    }

    public void BeginCall(string methodKey, AsyncCallback callback, params object[] args)
    {
      YaRpcBeginRemoteCall(methodKey, callback, null, args);
    }

    [YaRpcMethod] public int Fail(string message) { return (int)Call("Fail", message)[0]; }
    [YaRpcMethod] public int Slow(int milliseconds) { return (int)Call("Slow", milliseconds)[0]; }
    [YaRpcMethod] public Money Double(Money money) { return (Money)Call("Double", money)[0]; }
    [YaRpcMethod] public int Nest(string objectKey, int depth) { return (int)Call("Nest", objectKey, depth)[0]; }
    /// <summary>
    /// Twice is reached only through Call or BeginCall, which return the raw outputs including
    /// text.
    /// </summary>
    [YaRpcMethod] public int Twice(int value, out string text) { throw new NotSupportedException(); }
    [YaRpcMethod] public void Touch() { Call("Touch"); }
    /// <summary>
    /// Worker has no method named Missing, so the server refuses this call.
    /// </summary>
    [YaRpcMethod] public void Missing() { Call("Missing"); }
  }

  /// <summary>A YNP server on loopback serving a Worker, and a client connection to it.</summary>
  public sealed class WorkerServer : IDisposable
  {
    public readonly string Address;
    public readonly string ObjectKey = YaRpcManager.NewObjectKey();
    public readonly YaRpcStub Stub;
    public readonly IYaRpcConnection Connection;
    public readonly WorkerProxy Proxy;
    /// <summary>
    /// The accept callback sets this some time after Connect returns, so tests poll it before use.
    /// </summary>
    public IYaRpcConnection Accepted;

    public WorkerServer(int port)
    {
      Address = "ynp://127.0.0.1:" + port;
      YaRpcManager.StartListening(Address, null, (connection, state) => Accepted = connection, null);
      Stub = new YaRpcStub(ObjectKey, new Worker());
      Stub.RegisterToYaRpc();
      Connection = YaRpcManager.Connect(Address);
      Proxy = new WorkerProxy(Connection, ObjectKey);
    }

    public void Dispose()
    {
      Connection.Close(false);
      Stub.UnregisterFromYaRpc();
      YaRpcManager.StopListening(Address, false);
    }
  }

  public class YnpConnectionTests
  {
    [Fact]
    public void AsynchronousClientCallsEndThroughTheConnection()
    {
      using (WorkerServer server = new WorkerServer(17311))
      {
        // A hand-built request that gives its input and output definitions explicitly, and is
        // begun and ended directly on the connection.
        IAsyncResult asyncResult = server.Connection.BeginRemoteCall(new YaRpcRequest
        {
          ObjectKey = server.ObjectKey, MethodKey = "Slow", Inputs = new object[] { 10 },
          InputsDefinition = new[] { new YaRpcValueDefinition(typeof(int), "milliseconds") },
          OutputsDefinition = new[] { new YaRpcValueDefinition(typeof(int), "") }
        }, null, null);
        Assert.Equal(10, server.Connection.EndRemoteCall(asyncResult).Outputs[0]);

        YaRpcResponse response = null;
        Exception error = null;
        ManualResetEvent done = new ManualResetEvent(false);
        // The callback ends the call on the same connection. For Twice this also checks that the
        // out value reaches an asynchronous caller.
        server.Proxy.BeginCall("Twice", ar => { response = server.Connection.EndRemoteCall(ar); done.Set(); }, 21);
        Assert.True(done.WaitOne(10000));
        Assert.Equal(new object[] { 42, "twice" }, response.Outputs);

        done.Reset();
        // The remote exception is thrown by EndRemoteCall inside the callback, so it is caught
        // there and handed to the test thread.
        server.Proxy.BeginCall("Fail", ar => { try { server.Connection.EndRemoteCall(ar); } catch (Exception ex) { error = ex; } done.Set(); }, "async");
        Assert.True(done.WaitOne(10000));
        Assert.IsType<YaRpcRemoteCallException>(error);

        // The request gives no OutputsDefinition while Slow returns an int. With ExactOutputsMatch
        // set, ending the call must raise YaRpcNativeException, both with and without
        // SlowResponseDeserialization.
        foreach (YaRpcRequestFlags flags in new[] { YaRpcRequestFlags.ExactOutputsMatch, YaRpcRequestFlags.ExactOutputsMatch | YaRpcRequestFlags.SlowResponseDeserialization })
        {
          IAsyncResult mismatched = server.Connection.BeginRemoteCall(new YaRpcRequest
          {
            ObjectKey = server.ObjectKey, MethodKey = "Slow", Inputs = new object[] { 10 }, Flags = flags,
            InputsDefinition = new[] { new YaRpcValueDefinition(typeof(int), "milliseconds") }
          }, null, null);
          // Waiting on the handle first means the exception comes from ending a completed call.
          Assert.True(mismatched.AsyncWaitHandle.WaitOne(10000));
          Assert.IsType<YaRpcNativeException>(Record.Exception(() => server.Connection.EndRemoteCall(mismatched)));
        }
      }
    }

    [Fact]
    public void AsynchronousServedMethodsAnswerWithAndWithoutReturnValue()
    {
      using (WorkerServer server = new WorkerServer(17312))
      {
        object[] outputs = server.Proxy.Call("Twice", 5);
        Assert.Equal(new object[] { 10, "twice" }, outputs);
        // Touch ends with a void EndTouch, so the response carries no return value.
        server.Proxy.Touch();
      }
    }

    [Fact]
    public void RemoteErrorsReachTheCaller()
    {
      using (WorkerServer server = new WorkerServer(17313))
      {
        try
        {
          // While details are hidden, the message is a generic one containing "does not permit".
          // Once HideRemoteExceptionDetails is false, the message is the remote exception's type
          // and text.
          YaRpcRemoteCallException hidden = Assert.Throws<YaRpcRemoteCallException>(() => server.Proxy.Fail("boom"));
          Assert.Contains("does not permit", hidden.Message);

          YaRpcManager.HideRemoteExceptionDetails = false;
          YaRpcRemoteCallException shown = Assert.Throws<YaRpcRemoteCallException>(() => server.Proxy.Fail("boom"));
          Assert.Equal("System.InvalidOperationException: boom", shown.Message);

          Assert.Contains("does not know the method", Assert.Throws<YaRpcRemoteCallException>(() => server.Proxy.Missing()).Message);
          WorkerProxy unknown = new WorkerProxy(server.Connection, "no such object");
          Assert.Contains("was not found", Assert.Throws<YaRpcRemoteCallException>(() => unknown.Slow(1)).Message);
        }
        finally
        {
          // HideRemoteExceptionDetails is static, so it is restored even if an assertion fails,
          // which keeps later tests on the hidden setting.
          YaRpcManager.HideRemoteExceptionDetails = true;
        }

        // 200 ms is far below the 2000 ms that Slow sleeps, so the call raises a timeout
        // exception. After resetting to TimeSpan.Zero, the next call on the same proxy completes.
        server.Proxy.YaRpcTimeOut = TimeSpan.FromMilliseconds(200);
        Assert.Throws<YaRpcRemoteCallTimeoutException>(() => server.Proxy.Slow(2000));
        server.Proxy.YaRpcTimeOut = TimeSpan.Zero;
        Assert.Equal(1, server.Proxy.Slow(1));
      }
    }

    [Fact]
    public void NestedCallsRunOnTheWaitingCallerWithinTheRecursionLimit()
    {
      using (WorkerServer server = new WorkerServer(17314))
      {
        // Before the client connection allows incoming requests, the server's call back through it
        // fails and the outer call reports the error.
        Assert.Throws<YaRpcRemoteCallException>(() => server.Proxy.Nest(server.ObjectKey, 2));

        ((YaRpcConnectionBase)server.Connection).BlockIncomingRequests = false;
        // With incoming requests allowed, each level calls back across the same connection, and 5
        // levels return 5.
        Assert.Equal(5, server.Proxy.Nest(server.ObjectKey, 5));

        YaRpcResponse response = null;
        ManualResetEvent done = new ManualResetEvent(false);
        // The same nesting started with BeginCall: depth 1 makes one call back while the original
        // call is still pending.
        server.Proxy.BeginCall("Nest", ar => { response = server.Connection.EndRemoteCall(ar); done.Set(); }, server.ObjectKey, 1);
        Assert.True(done.WaitOne(10000));
        Assert.Equal(1, response.Outputs[0]);

        int maxRecursion = YaRpcConnectionBase.MaxRecursion;
        // MaxRecursion is static. With it at 3, depth 8 makes the call fail. The old value is
        // restored in the finally block.
        YaRpcConnectionBase.MaxRecursion = 3;
        try
        {
          Assert.Throws<YaRpcRemoteCallException>(() => server.Proxy.Nest(server.ObjectKey, 8));
        }
        finally
        {
          YaRpcConnectionBase.MaxRecursion = maxRecursion;
        }
      }
    }

    [Fact]
    public void SurrogateCarriesATypeTheSerializerDoesNotKnow()
    {
      MoneySurrogate surrogate = new MoneySurrogate();
      using (WorkerServer server = new WorkerServer(17315))
      {
        // Registration is global to the serializer, so the surrogate is removed again inside the
        // test. 2.75 doubled gives 5.5.
        Assert.True(YaRpcNativeSerializer.RegisterSerializationSurrogate(surrogate, null));
        Assert.Contains(surrogate, YaRpcNativeSerializer.GetSurrogates());
        Assert.Equal(5.5m, server.Proxy.Double(new Money { Amount = 2.75m }).Amount);

        Assert.True(YaRpcNativeSerializer.UnregisterSerializationSurrogate(surrogate));
        Assert.DoesNotContain(surrogate, YaRpcNativeSerializer.GetSurrogates());
        // Without the surrogate, Money cannot be serialized and the call fails with a
        // serialization exception.
        Assert.Throws<YaRpcNativeSerializationException>(() => server.Proxy.Double(new Money { Amount = 1 }));
      }
    }

    [Fact]
    public void ClosingEndsPendingCallsOnBothSidesAndLeavesTheListenerRecords()
    {
      // A private static table of YaRpcManager, read by reflection, in which the accepted
      // connection is expected to appear and later disappear.
      IDictionary records = (IDictionary)typeof(YaRpcManager).GetField("_listenMotherTransports", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      using (WorkerServer server = new WorkerServer(17316))
      {
        ManualResetEvent clientClosed = new ManualResetEvent(false);
        server.Connection.ConnectionClosed += (sender, e) => clientClosed.Set();
        Assert.Equal(1, server.Proxy.Slow(1));
        // Accepted is set asynchronously, so it is polled up to 100 times at 50 ms, about 5
        // seconds in all.
        for (int i = 0; i < 100 && server.Accepted == null; i++)
          Thread.Sleep(50);
        Assert.True(records.Contains(server.Accepted));

        // Closing from a pool thread 300 ms into a 3000 ms call checks that the pending call ends
        // with YaRpcRemoteCallException rather than a result.
        ThreadPool.QueueUserWorkItem(state => { Thread.Sleep(300); server.Connection.Close(false); });
        Assert.Throws<YaRpcRemoteCallException>(() => server.Proxy.Slow(3000));
        Assert.True(clientClosed.WaitOne(5000));
        // The server side sees the close asynchronously, so the record is polled until it goes.
        for (int i = 0; i < 100 && records.Contains(server.Accepted); i++)
          Thread.Sleep(50);
        Assert.False(records.Contains(server.Accepted));
      }

      using (WorkerServer server = new WorkerServer(17317))
      {
        ManualResetEvent closed = new ManualResetEvent(false);
        server.Connection.ConnectionClosed += (sender, e) => closed.Set();
        // Stopping the listener with false here also ends the accepted connection: the pending
        // call fails, ConnectionClosed fires on the client, and the server side ends up Closed.
        ThreadPool.QueueUserWorkItem(state => { Thread.Sleep(300); YaRpcManager.StopListening(server.Address, false); });
        Assert.Throws<YaRpcRemoteCallException>(() => server.Proxy.Slow(3000));
        Assert.True(closed.WaitOne(5000));
        Assert.Equal(YaRpcConnectionState.Closed, server.Accepted.State);
      }

      IDictionary accepted = (IDictionary)typeof(YaRpcManager).GetField("_listenAcceptedConnections", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      IDictionary listening = (IDictionary)typeof(YaRpcManager).GetField("_listenTransports", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      using (WorkerServer server = new WorkerServer(17320))
      {
        // Read while the address is listening, because it is the key into the accepted-connections
        // table afterwards.
        object transport = listening[server.Address];
        for (int i = 0; i < 100 && server.Accepted == null; i++)
          Thread.Sleep(50);
        // With true, stopping leaves the existing connection working: Slow(1) still answers, and
        // the transport stays in the accepted table until the client closes.
        Assert.True(YaRpcManager.StopListening(server.Address, true));
        Assert.Equal(1, server.Proxy.Slow(1));
        Assert.True(accepted.Contains(transport));
        server.Connection.Close(false);
        for (int i = 0; i < 100 && accepted.Contains(transport); i++)
          Thread.Sleep(50);
        Assert.False(accepted.Contains(transport));

        // Listening again and then stopping before any client connects leaves no accepted entry
        // for the new transport.
        YaRpcManager.StartListening(server.Address);
        transport = listening[server.Address];
        Assert.True(YaRpcManager.StopListening(server.Address, true));
        Assert.False(accepted.Contains(transport));
      }
    }

    [Fact]
    public void StaleListEnumeratorFailsAfterClearAndRefill()
    {
      // LinkedListEx is internal, so it is built by reflection through its non-public constructor.
      Type listType = typeof(YaRpcManager).Assembly.GetType("YaRpc.InternalUtils.LinkedListEx`1").MakeGenericType(typeof(int));
      ICollection<int> list = (ICollection<int>)Activator.CreateInstance(listType, true);
      list.Add(1);
      IEnumerator<int> stale = list.GetEnumerator();
      // Clear followed by one Add brings the count back to 1, as it was when the enumerator was
      // taken, yet MoveNext must still fail.
      list.Clear();
      list.Add(2);
      Assert.Throws<InvalidOperationException>(() => stale.MoveNext());
    }

    [Fact]
    public void ObjectRegistryKeepsEveryKeyOfAnObject()
    {
      YaRpcStub stub = new YaRpcStub(YaRpcManager.NewObjectKey(), new Worker());
      string[] keys = new string[20];
      for (int i = 0; i < keys.Length; i++)
        keys[i] = YaRpcManager.NewObjectKey();

      // The same 20 keys are reused in each round, so every round must end with the stub fully
      // unregistered.
      foreach (int count in new[] { 1, 3, 20 })
      {
        for (int i = 0; i < count; i++)
          Assert.True(YaRpcManager.RegisterObject(keys[i], stub));
        // A key already in use cannot be given to a different object.
        Assert.False(YaRpcManager.RegisterObject(keys[0], new YaRpcStub()));
        Assert.True(YaRpcManager.IsObjectRegisterted(stub));
        Assert.True(YaRpcManager.IsObjectRegisterted(keys[count - 1]));
        Assert.Same(stub, YaRpcManager.GetRegisteredObject(keys[count - 1]));
        string[] registered = YaRpcManager.GetObjectKeys(stub);
        // Both arrays are sorted, so the order in which GetObjectKeys returns keys is not
        // asserted.
        Array.Sort(registered);
        string[] expected = new string[count];
        Array.Copy(keys, expected, count);
        Array.Sort(expected);
        Assert.Equal(expected, registered);

        Assert.True(YaRpcManager.UnregisterObject(keys[0]));
        Assert.Null(YaRpcManager.GetRegisteredObject(keys[0]));
        // Removing one key keeps the object registered only while other keys remain: false for
        // count 1, true for 3 and 20.
        Assert.Equal(count > 1, YaRpcManager.IsObjectRegisterted(stub));
        YaRpcManager.UnregisterObject(stub);
        Assert.False(YaRpcManager.IsObjectRegisterted(keys[count - 1]));
        Assert.Empty(YaRpcManager.GetObjectKeys(stub));
      }
      Assert.NotEqual(YaRpcManager.NewGuid(), YaRpcManager.NewGuid());
    }

    [Fact]
    public void ProtocolsAreRegisteredCheckedAndUnregistered()
    {
      Type connectionType, transportType;
      // The lookup finds the protocol when the name is written in upper case.
      Assert.True(YaRpcManager.TryGetRegisteredProtocol("YNP+SSL", out connectionType, out transportType));
      Assert.Equal(typeof(YaRpcConnectionNative), connectionType);
      Assert.Equal("YaRpcTransportTcpSsl", transportType.Name);

      // A name containing a space, a connection type that is not a connection, and a name already
      // taken are each refused.
      Assert.Throws<ArgumentException>(() => YaRpcManager.RegisterProtocol("bad name", typeof(YaRpcConnectionNative), transportType, null));
      Assert.Throws<ArgumentException>(() => YaRpcManager.RegisterProtocol("test", typeof(string), transportType, null));
      Assert.Throws<InvalidOperationException>(() => YaRpcManager.RegisterProtocol("ynp", typeof(YaRpcConnectionNative), transportType, null));

      YaRpcManager.RegisterProtocol("test-ynp", typeof(YaRpcConnectionNative), transportType, null);
      Assert.True(YaRpcManager.UnregisterProtocol("test-ynp"));
      Assert.False(YaRpcManager.TryGetRegisteredProtocol("test-ynp", out connectionType, out transportType));
      // Once the protocol is unregistered, its scheme can no longer be used to connect.
      Assert.Throws<ArgumentException>(() => YaRpcManager.Connect("test-ynp://127.0.0.1:17318"));
    }

    [Fact]
    public void LoggingWritesTheCallTrace()
    {
      string file = Path.GetTempFileName();
      // Path.GetTempFileName creates an empty file for the log. The trace must show the connect
      // call with its address and the stub executing the request.
      Assert.True(YaRpcManager.EnableLoggingToFile(file, false));
      using (WorkerServer server = new WorkerServer(17319))
        server.Proxy.Slow(1);

      string trace = File.ReadAllText(file);
      Assert.Contains("YaRpcManager.BeginConnect(address=ynp://127.0.0.1:17319", trace);
      Assert.Contains("YaRpcStub.ExecuteRequest(", trace);
    }
  }
}
