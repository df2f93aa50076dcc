using System;
using YaRpc.Core;
using YaRpc.Tools;

namespace PerfTests.YaRpc
{
  /// <summary>
  /// Client side of IYaRpcPerfTest: each method is a remote call of the method with the same key.
  /// </summary>
  public class YaRpcPerfTestProxy : YaRpcProxy, IYaRpcPerfTest
  {
    public YaRpcPerfTestProxy(IYaRpcConnection connection, string objectKey)
      : base(connection, objectKey)
    {
    }

    // The arguments are wrapped in object[] by hand: a String[] would be taken as the params array itself.

    public Int64 TestMethod(Int64[] array)
    {
      // Unboxing needs the result to be exactly an Int64, and any other numeric type throws
      // InvalidCastException. Keys are case-sensitive strings, so TestMethod and testMethod are
      // separate calls.
      return (Int64)YaRpcRemoteCall("TestMethod", new object[] { array });
    }

    public Int64 testMethod(Int64[] array)
    {
      return (Int64)YaRpcRemoteCall("testMethod", new object[] { array });
    }

    public String testString(String input)
    {
      return (String)YaRpcRemoteCall("testString", new object[] { input });
    }

    public String testStringArray(String[] input)
    {
      return (String)YaRpcRemoteCall("testStringArray", new object[] { input });
    }

    public Double testDouble(Double in1, Double in2)
    {
      return (Double)YaRpcRemoteCall("testDouble", new object[] { in1, in2 });
    }

    public void testNothing()
    {
      YaRpcRemoteCall("testNothing", new object[0]);
    }
  }
}
