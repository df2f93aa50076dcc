using System;
using System.Diagnostics;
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
      client.TestClient(type, Address, 3, 10);
      string result = client.Result();
      Assert.StartsWith("YNP;" + type + ";10;3;", result);
      return result.Substring(result.LastIndexOf(';') + 1);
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
      }
      finally
      {
        server.StopServer();
      }
    }

    [Theory]
    [InlineData("XYZ SERVER 127.0.0.1:17267")]
    [InlineData("YNP BOTH 127.0.0.1:17267")]
    public void WrongArgumentsPrintUsage(string args)
    {
      // CodeBase: Location is the shadow copy, without YaRpc.dll beside it
      string exe = new Uri(typeof(YaRpcPerfTest).Assembly.CodeBase).LocalPath;
      bool onMono = Type.GetType("Mono.Runtime") != null;
      ProcessStartInfo startInfo = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? "\"" + exe + "\" " + args : args);
      startInfo.UseShellExecute = false;
      startInfo.RedirectStandardInput = true;
      startInfo.RedirectStandardOutput = true;
      using (Process process = Process.Start(startInfo))
      {
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000));
        Assert.Contains("Use for YNP:", output);
      }
    }
  }
}
