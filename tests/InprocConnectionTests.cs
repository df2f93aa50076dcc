/*
 * Exercises the in-process connection. A stub registered in the object registry is called through
 * a proxy bound to the default in-process connection, both synchronously and with a begin/end
 * pair. A raw request also reaches a method the stub serves through BeginTwice/EndTwice. CallAsync
 * turns a begin call into a blocking one: it waits for the callback, then ends the call on the
 * same default connection, so errors raised at the end surface in the test.
 */
using System;
using System.Threading;
using Xunit;
using YaRpc.Connections.Inproc;
using YaRpc.Core;
using YaRpc.Tools;

namespace YaRpc.Tests
{
  public interface IInprocTestService
  {
    [YaRpcMethod]
    int Add(int a, int b);
  }

  public class InprocTestStub : YaRpcStub, IInprocTestService
  {
    /// <summary>
    /// One delegate serves both halves of the asynchronous method, because EndTwice must end the
    /// result with the same delegate whose BeginInvoke produced it.
    /// </summary>
    private readonly Func<int, int> _twice = x => 2 * x;

    public int Add(int a, int b)
    {
      return a + b;
    }

    [YaRpcMethod(Flags = YaRpcMethodFlags.Asynchronous)]
    public IAsyncResult BeginTwice(int a, AsyncCallback callback, object state)
    {
      return _twice.BeginInvoke(a, callback, state);
    }

    public int EndTwice(IAsyncResult asyncResult)
    {
      return _twice.EndInvoke(asyncResult);
    }
  }

  public class InprocTestProxy : YaRpcProxy, IInprocTestService
  {
    public InprocTestProxy(string objectKey)
      : base(YaRpcConnectionInproc.Default, objectKey)
    {
    }

    public int Add(int a, int b)
    {
      return (int)YaRpcRemoteCall("Add", a, b);
    }

    public void BeginAdd(int a, int b, AsyncCallback callback)
    {
      YaRpcBeginRemoteCall("Add", callback, null, a, b);
    }
  }

  public class InprocConnectionTests
  {
    private static YaRpcResponse CallAsync(Action<AsyncCallback> begin)
    {
      // The callback sets this before it signals, so it is read only after the wait succeeds. With
      // a 10 second limit, a lost callback fails the assertion instead of hanging the test.
      IAsyncResult result = null;
      using (ManualResetEvent done = new ManualResetEvent(false))
      {
        begin(ar => { result = ar; done.Set(); });
        Assert.True(done.WaitOne(10000));
      }
      return YaRpcConnectionInproc.Default.EndRemoteCall(result);
    }

    [Fact]
    public void ProxyCallsRegisteredStubSyncAndAsync()
    {
      InprocTestStub stub = new InprocTestStub();
      Assert.True(stub.RegisterToYaRpc());
      try
      {
        InprocTestProxy proxy = new InprocTestProxy(stub.ObjectKey);
        Assert.Equal(5, proxy.Add(2, 3));
        Assert.Equal(9, (int)CallAsync(cb => proxy.BeginAdd(4, 5, cb)).Outputs[0]);

        // a method served asynchronously (BeginTwice/EndTwice)
        YaRpcRequest request = new YaRpcRequest();
        request.ObjectKey = stub.ObjectKey;
        // No proxy method exists for this key. The stub exposes it through the asynchronous
        // BeginTwice/EndTwice pair, so 21 comes back as 42 from both the blocking call and the
        // begin/end call.
        request.MethodKey = "Twice";
        request.Inputs = new object[] { 21 };
        Assert.Equal(42, (int)YaRpcConnectionInproc.Default.RemoteCall(request).Outputs[0]);
        Assert.Equal(42, (int)CallAsync(cb => YaRpcConnectionInproc.Default.BeginRemoteCall(request, cb, null)).Outputs[0]);
      }
      finally
      {
        stub.UnregisterFromYaRpc();
      }
    }

    [Fact]
    public void UnknownObjectKeyFails()
    {
      // A fresh Guid makes a key that no test has registered. Both paths must fail with a
      // not-found message; the asynchronous one fails when CallAsync ends the call.
      InprocTestProxy proxy = new InprocTestProxy("no-such-object-" + Guid.NewGuid());

      YaRpcException ex = Assert.ThrowsAny<YaRpcException>(() => proxy.Add(1, 2));
      Assert.Contains("not found", ex.Message);

      ex = Assert.ThrowsAny<YaRpcException>(() => CallAsync(cb => proxy.BeginAdd(1, 2, cb)));
      Assert.Contains("not found", ex.Message);
    }
  }
}
