/*
 * Runs a fixed performance test sequence over one of three RPC transports, chosen by a protocol
 * code. Main_old parses arguments into static fields and picks an ITestScenario for the protocol.
 * It then either hosts a server until Enter is pressed or runs five timed client rounds with
 * growing input arrays. TestCase pairs a list of array sizes with a list of client counts and runs
 * one round per pair.
 */
using System;
using PerfTests.YaRpc;
using PerfTests.Remoting;
using YaRpc.Test;
using YaRpc.Core;
using PerfTests.WSClient;



namespace PerfTests
{
  class LegacyTests
  {
    #region  Test Scenario

    /// <summary>
    /// Because this array is non-null, the ?? in Main_old selects it, so the process arguments are
    /// not read there.
    /// </summary>
    static string[] defaultArgs = new string[] { "YNP", "CLIENT", "127.0.0.1:6666" };
    
    static string _ipAndPortOrConfig;
    static string _protocol;
    static bool _isServer;
    static string _logFile;
    static PerfTests.Tools.ITestScenario tests = null;

    static void Main_old(string[] args)
    {
      string[] argsToUse = defaultArgs ?? args;
      if (!ReadArgs(argsToUse))
      {
        return;
      }
      // ReadArgs has already rejected any other protocol code, so one of these cases always
      // assigns tests.
      switch (_protocol)
      {
        case "YNP":
          if (!String.IsNullOrEmpty(_logFile))
          {
            YaRpcManager.EnableLoggingToFile(_logFile, false);
          }
          tests = new PerfTests.YaRpc.YaRpcPerfTest();
          break;
        case "REM":
          tests = new PerfTests.Remoting.NetRemotingPerfTest();
          break;
        case "WS":
          tests = new PerfTests.WSClient.WSPerfTest();
          break;
      }
      try
      {
        if (_isServer)
        {
          MeasureTime.Start("Starting server for {0}", _protocol);

          tests.StartServer(_ipAndPortOrConfig);

          MeasureTime.End("Server started");
          Console.WriteLine("Press enter to finish the tests");
          Console.ReadLine();
          tests.StopServer();
        }
        else
        {
          // Every round uses 100 clients; only the array size changes, from 1 up to 100000.
          DoTheTest(0, 100, 1);
          DoTheTest(1, 100, 100);
          DoTheTest(2, 100, 1000);
          DoTheTest(3, 100, 10000);
          DoTheTest(4, 100, 100000);
          
          Console.WriteLine("Press enter to continue the tests");
          Console.ReadLine();
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex);
        Console.ReadLine();
      }
    }

    /// <summary>
    /// The data is prepared before MeasureTime.Start, so the logged duration covers only the client
    /// calls.
    /// </summary>
    private static void DoTheTest(int id, int clientSize, int inputArraySize)
    {
      tests.PrepareTestData(inputArraySize);
      MeasureTime.Start("Test {0}: number of clients {1}, size of input array {2}", id, clientSize, inputArraySize);
      tests.TestClient(TestCaseType.LONG_ARRAY, _ipAndPortOrConfig, clientSize, inputArraySize);
      MeasureTime.End("Test {0} finished", id);
    }

    static bool DisplayUsage()
    {
      Console.WriteLine("Use for YNP:            Tests.exe YNP <SERVER|CLIENT> <IP+PORT> [LOGFILE]");
      Console.WriteLine("Use for .Net Remoting:  Tests.exe REM <SERVER|CLIENT> <configFile>");
      Console.WriteLine("Use for .Net WS Client: Tests.exe WS CLIENT <IP+PORT>");
      return false;
    }

    static bool ReadArgs(string[] args)
    {
      // Protocol, mode and endpoint are required. DisplayUsage always returns false, so each usage
      // path reports failure.
      if (args.Length < 3)
      {
        return DisplayUsage();
      }

      _protocol = args[0];
      string _modeStr = args[1];
      _ipAndPortOrConfig = args[2];

      // The log file is taken only when exactly four arguments are given; any other count leaves
      // it null.
      _logFile = (args.Length == 4) ? args[3] : null;

      if (_protocol != "YNP" && _protocol != "WS" && _protocol != "REM")
      {
        return DisplayUsage();
      }

      // Mode matching is exact and case-sensitive.
      if (_modeStr == "SERVER")
      {
        _isServer = true;
      }
      else if (_modeStr == "CLIENT")
      {
        _isServer = false;
      }
      else
      {
        return DisplayUsage();
      }

      return true;
    }
  #endregion

  }

  public enum TestCaseType {
     NOTHING,
     LONG_ARRAY,
     STRING,
     STRING_ARRAY,
     DOUBLE
  }

  class TestCase {

    private TestCaseType _type;
    private int[] _sizeArray;
    private int[] _countConnect;
    private PerfTests.Tools.ITestScenario _testScenario = null;
    private string _ipAndPortOrConfig;
   
    /// <summary>
    /// An unrecognised protocol leaves _testScenario null. The two arrays are paired by index and
    /// must be the same length; otherwise ArgumentException is thrown after the scenario has been
    /// created.
    /// </summary>
    public TestCase(string protocol, string endPoint, TestCaseType type, int[] sizeArray, int[] countConnect) {
      _type = type;
      _sizeArray=sizeArray;
      _countConnect = countConnect;
      _ipAndPortOrConfig = endPoint;
      if (protocol.Equals("YNP"))
      {
        _testScenario = new PerfTests.YaRpc.YaRpcPerfTest();
      }
      else if (protocol.Equals("REM"))
      {
        _testScenario = new PerfTests.Remoting.NetRemotingPerfTest();
      }
      else if (protocol.Equals("WS"))
      {
        _testScenario = new PerfTests.WSClient.WSPerfTest();
      }
      if  (_sizeArray.Length != _countConnect.Length) {
        throw new ArgumentException("lenght of sizeArray is different than lenght of countConnect");
      }
    }

    public void DoTest() {
      // Round i prepares data of size _sizeArray[i] and runs _countConnect[i] clients. For
      // example, sizes {10, 100} with counts {100, 100} give two rounds of 100 clients each. Each
      // round prints "threadId;result".
      for (int i=0; i < _countConnect.Length; i++) {
        _testScenario.PrepareTestData(_sizeArray[i]);
        _testScenario.TestClient(_type, _ipAndPortOrConfig, _countConnect[i], _sizeArray[i]);
        Console.Out.WriteLine("{0};{1}", System.Threading.Thread.CurrentThread.ManagedThreadId, _testScenario.Result());
      }
    }

  }
}
