/*
 * Entry point for the performance tests. The arguments choose the protocol, server or client mode,
 * an endpoint or config, and optionally a log file and a thread count. In server mode one scenario
 * is hosted until Enter is pressed. In client mode each thread runs its own TestCase: five
 * LONG_ARRAY rounds of 100 clients, over sizes from 10 to 100000.
 */
using System;
using System.Collections.Generic;
using PerfTests.YaRpc;
using PerfTests.Remoting;
using System.Threading;
using YaRpc.Core;
using YaRpc.Test;

namespace PerfTests
{
  class Tests
  {
    static int _maxConcurrent = 1;

    static string _ipAndPortOrConfig;
    static string _protocol;
    static bool _isServer;
    static string _logFile;

    /// <summary>
    /// Left null so that Main uses the real command-line arguments; setting it overrides them.
    /// </summary>
    static string[] defaultArgs = null;
    
    static void Main(string[] args)
    {
      string[] argsToUse = defaultArgs ?? args;
      if (!ReadArgs(argsToUse))
      {
        return;
      }

      if (_protocol == "YNP" && !String.IsNullOrEmpty(_logFile))
      {
        YaRpcManager.EnableLoggingToFile(_logFile, false);
      }

      PerfTests.Tools.ITestScenario _remoteTest;

      if (_isServer)
      {
        _remoteTest = null;
        switch (_protocol)
        {
          case "YNP":
            _remoteTest = new PerfTests.YaRpc.YaRpcPerfTest();
            break;
          case "REM":
            _remoteTest = new PerfTests.Remoting.NetRemotingPerfTest();
            break;
        }

        try
        {
          MeasureTime.Start("Starting server for {0}", new object[] { _protocol });
          _remoteTest.StartServer(_ipAndPortOrConfig);
          MeasureTime.End("Server started");
          Console.WriteLine("Press enter to finish the tests");
          Console.ReadLine();
          _remoteTest.StopServer();
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex);
          Console.ReadLine();
        }
        return;
      }

      // client
      List<Thread> _threads = new List<Thread>();

      // Each thread gets its own TestCase and therefore its own scenario instance.
      for (int i = 0; i < _maxConcurrent; i++)
      {
        TestCase _testCase = new TestCase(_protocol, _ipAndPortOrConfig, TestCaseType.LONG_ARRAY, new int[] { 10, 100, 1000, 10000, 100000 }, new int[] { 100, 100, 100, 100, 100 });

        _threads.Add(new Thread(new ThreadStart(_testCase.DoTest)));
      }

      try
      {
        foreach (Thread _thread in _threads)
        {
          // The threads are not joined. They are foreground threads by default, so the process
          // keeps running until they finish, even after Enter is pressed.
          _thread.Start();
        }

        Console.WriteLine("Press enter to finish the tests");
        Console.ReadLine();
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex);
        Console.ReadLine();
      }
    }


    static bool DisplayUsage()
    {
      Console.WriteLine("Use for YNP:            Tests.exe YNP <SERVER|CLIENT> <IP+PORT> [LOGFILE] [numConcurrent]");
      Console.WriteLine("Use for .Net Remoting:  Tests.exe REM <SERVER|CLIENT> <configFile> [numConcurrent]");
      Console.WriteLine("Use for .Net WS Client: Tests.exe WS CLIENT <IP+PORT> [numConcurrent]");
      return false;
    }

    static bool ReadArgs(string[] args)
    {
      if (args.Length < 3)
      {
        return DisplayUsage();
      }

      _protocol = args[0];
      string _modeStr = args[1];
      _ipAndPortOrConfig = args[2];
      string _numConcurrentStr = (args.Length == 4) ? args[3] : null;

      int _parsedConcurrent;
      // The fourth argument is a log file when there are five arguments. It is also a log file
      // when there are four, the protocol is YNP and it is not an integer. For example, "YNP
      // CLIENT host run.log 4" gives log run.log and 4 threads, while "YNP CLIENT host 8" gives 8
      // threads and no log.
      if (args.Length == 5 || (args.Length == 4 && _protocol == "YNP" && !Int32.TryParse(args[3], out _parsedConcurrent)))
      {
        _logFile = args[3];
        _numConcurrentStr = (args.Length == 5) ? args[4] : null;
      }

      if (_protocol != "YNP" && _protocol != "WS" && _protocol != "REM")
      {
        return DisplayUsage();
      }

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

      int _numConcurrent = 1;
      // TryParse sets the value to 0 when the text is null or not a number, so only counts above 1
      // replace the default of 1.
      Int32.TryParse(_numConcurrentStr, out _numConcurrent);
      if (_numConcurrent > 1)
      {
        _maxConcurrent = _numConcurrent;
      }
      return true;
    }

  }
}
