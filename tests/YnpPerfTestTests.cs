/*
 * Tests the YNP perf client and server end to end. One test starts an in-process server on a fixed
 * loopback port inside try/finally and checks the last result field of each test case. It then
 * drives the legacy timed test through reflection on its private statics. The other tests run the
 * program's executable as a child process and inspect its printed output or log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using PerfTests;
using PerfTests.YaRpc;
using Xunit;

namespace YaRpc.Tests
{
  public class YnpPerfTestTests
  {
    private const string Address = "127.0.0.1:17266";

    private static string LastValue(YaRpcPerfTest client, TestCaseType type)
    {
      // The arguments are passed as 3 then 10, but the asserted prefix reads 10;3. The returned
      // value is the text after the last ';', so a result ending ";5" yields "5" and one ending
      // ";" yields "".
      client.TestClient(type, Address, 3, 10);
      string result = client.Result();
      Assert.StartsWith("YNP;" + type + ";10;3;", result);
      return result.Substring(result.LastIndexOf(';') + 1);
    }

    /// <summary>Runs Tests.exe with the arguments and no input (Enter at once); returns what it printed.</summary>
    private static string RunTestsExe(string args)
    {
      // CodeBase: Location is the shadow copy, without YaRpc.dll beside it
      string exe = new Uri(typeof(YaRpcPerfTest).Assembly.CodeBase).LocalPath;
      bool onMono = Type.GetType("Mono.Runtime") != null;
      // Under Mono the executable is launched through the mono host, with its quoted path placed
      // before the arguments.
      ProcessStartInfo startInfo = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? "\"" + exe + "\" " + args : args);
      startInfo.UseShellExecute = false;
      startInfo.RedirectStandardInput = true;
      startInfo.RedirectStandardOutput = true;
      using (Process process = Process.Start(startInfo))
      {
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting. The assertion fails the test if the process
        // has not exited within 30 seconds.
        Assert.True(process.WaitForExit(30000));
        return output;
      }
    }

    [Fact]
    public void ClientGetsServerValuesOverLoopback()
    {
      YaRpcPerfTest server = new YaRpcPerfTest();
      server.StartServer(Address);
      try
      {
        YaRpcPerfTest client = new YaRpcPerfTest();
        client.PrepareTestData(10);
        Assert.Equal("", LastValue(client, TestCaseType.NOTHING));
        Assert.Equal("45", LastValue(client, TestCaseType.LONG_ARRAY));
        Assert.Equal("Response: xxxxxxxxxx", LastValue(client, TestCaseType.STRING));
        Assert.Equal("Response: 0123456789", LastValue(client, TestCaseType.STRING_ARRAY));
        Assert.Equal("5", LastValue(client, TestCaseType.DOUBLE));

        // the legacy client's timed test runs the calls
        BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(LegacyTests).GetField("tests", hidden).SetValue(null, client);
        typeof(LegacyTests).GetField("_ipAndPortOrConfig", hidden).SetValue(null, Address);
        // Argument 0 is checked below by the LONG_ARRAY prefix that the call leaves in the
        // client's result.
        typeof(LegacyTests).GetMethod("DoTheTest", hidden).Invoke(null, new object[] { 0, 3, 10 });
        Assert.StartsWith("YNP;LONG_ARRAY;10;3;", client.Result());
      }
      finally
      {
        // The server is stopped even when an assertion fails, which frees the port.
        server.StopServer();
      }
    }

    [Fact]
    public void LogFileAfterTheAddressLogsTheServer()
    {
      string file = Path.GetTempFileName();
      // The log path is quoted in case it contains spaces. Port 17268 keeps this child process
      // apart from the in-process server.
      Assert.Contains("Server started", RunTestsExe("YNP SERVER 127.0.0.1:17268 \"" + file + "\""));
      Assert.Contains("YaRpcManager.StartListening(", File.ReadAllText(file));
    }

    [Theory]
    [InlineData("XYZ SERVER 127.0.0.1:17267")]
    [InlineData("YNP BOTH 127.0.0.1:17267")]
    public void WrongArgumentsPrintUsage(string args)
    {
      // An unknown protocol name and an unknown mode both produce the usage text.
      Assert.Contains("Use for YNP:", RunTestsExe(args));
    }
  }
}
