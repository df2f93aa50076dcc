using System;
using System.Text;
using PerfTests.Tools;
using YaRpc.Core;
using YaRpc.Tools;

namespace PerfTests.YaRpc
{
  /// <summary>
  /// Perf test over YaRpc (ynp://): the server serves IYaRpcPerfTest under one object key,
  /// the client calls it through YaRpcPerfTestProxy.
  /// </summary>
  class YaRpcPerfTest : PerfTestScenario
  {
    public const string OBJECT_KEY = "YaRpcPerfTest";

    private const string SCHEME = "ynp://";

    private string _listeningAddress;
    private YaRpcPerfTestStub _stub;
    private YaRpcPerfTestProxy _proxy;

    public YaRpcPerfTest()
      : base("YNP")
    {
    }

    public override void StartServer(string ipAndPort)
    {
      YaRpcManager.StartListening(SCHEME + ipAndPort);
      // Kept so StopServer stops exactly the address that was listened on; null means there is no
      // listener to stop.
      _listeningAddress = SCHEME + ipAndPort;
      _stub = new YaRpcPerfTestStub();
      _stub.RegisterToYaRpc();
    }

    public override void StopServer()
    {
      // Both null checks make StopServer do nothing when the server was never started or is
      // already stopped.
      if (_listeningAddress != null)
      {
        YaRpcManager.StopListening(_listeningAddress, false);
        _listeningAddress = null;
      }
      if (_stub != null)
      {
        _stub.UnregisterFromYaRpc();
        _stub = null;
      }
    }

    protected override object GetProxy(string ipAndPort)
    {
      // One connection per scenario instance, made on first use; later calls with another address
      // still get this proxy.
      if (_proxy == null)
      {
        _proxy = new YaRpcPerfTestProxy(YaRpcManager.Connect(SCHEME + ipAndPort), OBJECT_KEY);
      }
      return _proxy;
    }
  }

  /// <summary>
  /// Server side of IYaRpcPerfTest; computes what RObjects.RObject computes.
  /// </summary>
  class YaRpcPerfTestStub : YaRpcStub, IYaRpcPerfTest
  {
    public YaRpcPerfTestStub()
      : base(YaRpcPerfTest.OBJECT_KEY)
    {
    }

    /// <summary>
    /// Sums the array; for 0, 1, 2 this returns 3, and an empty array gives 0. testMethod forwards
    /// here, so both spellings return the same value.
    /// </summary>
    public Int64 TestMethod(Int64[] array)
    {
      Int64 sum = 0;
      foreach (Int64 i in array)
      {
        sum += i;
      }
      return sum;
    }

    public Int64 testMethod(Int64[] array)
    {
      return TestMethod(array);
    }

    public String testString(String input)
    {
      // For input "xxx" this returns "Response: xxx".
      return "Response: " + input;
    }

    public String testStringArray(String[] input)
    {
      // The elements are appended with no separator, so {"0","1","2"} gives "Response: 012".
      StringBuilder sb = new StringBuilder();
      sb.Append("Response: ");
      foreach (String s in input)
      {
        sb.Append(s);
      }
      return sb.ToString();
    }

    public Double testDouble(Double in1, Double in2)
    {
      // With the perf test's inputs, size 3 and 0.5, this returns 1.5.
      return in1 * in2;
    }

    public void testNothing()
    {
    }
  }
}
