using System;
using PerfTests.Tools;
using PerfTests.WSPerfTestProxy;

namespace PerfTests.WSClient
{
  /// <summary>
  /// Perf test of .Net Web Services: calls WebServicePerfTest.asmx through the generated proxy.
  /// </summary>
  class WSPerfTest : PerfTestScenario
  {
    public WSPerfTest()
      : base("WS")
    {
    }

    /// <summary>
    /// The service is hosted by the web server, so asking Tests.exe to serve WS ends in this
    /// exception.
    /// </summary>
    public override void StartServer(string ipAndport)
    {
      throw new NotSupportedException("The web service is hosted by the web server, not by Tests.exe.");
    }

    public override void StopServer()
    {
      throw new NotSupportedException("The web service is hosted by the web server, not by Tests.exe.");
    }

    protected override object GetProxy(string ipAndport)
    {
      WebServicePerfTest proxy = new WebServicePerfTest();
      proxy.Url = "http://" + ipAndport + "/WebServicePerfTest.asmx";
      return proxy;
    }
  }
}
