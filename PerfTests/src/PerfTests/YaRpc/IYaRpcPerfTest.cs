/*
 * Remote interface for the YaRpc test. Each method is marked YaRpcMethod and matches a web service
 * operation, and TestMethod also appears as testMethod.
 */
using System;
using YaRpc.Tools;

namespace PerfTests.YaRpc
{
  public interface IYaRpcPerfTest
  {
    [YaRpcMethod]
    Int64 TestMethod(Int64[] array);

    [YaRpcMethod]
    Int64 testMethod(Int64[] array);

    [YaRpcMethod]
    String testString(String input);

    [YaRpcMethod]
    String testStringArray(String[] input);

    [YaRpcMethod]
    Double testDouble(Double in1, Double in2);

    [YaRpcMethod]
    void testNothing();

  }
}
