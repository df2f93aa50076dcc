/*
 * Runs the .asmx web services behind a host that web/host.sh starts and stops through a class
 * fixture, and calls them as SOAP clients. WebHostFixture finds the script by walking up from the
 * output directory. It runs "start" before the first test and "stop" after the last, and it fails
 * on timeout or on a non-zero exit, reporting the script's output. The tests call WSexample.asmx
 * through a hand-written SoapHttpClientProtocol client and WebServicePerfTest.asmx through its
 * generated proxy. They also run the WSPerfTest scenario against the same host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web.Services;
using System.Web.Services.Protocols;
using PerfTests;
using PerfTests.WSClient;
using PerfTests.WSPerfTestProxy;
using Xunit;

namespace YaRpc.Tests
{
    /// <summary>
    /// The web host of the README (`web/host.sh start`: nginx and fastcgi-mono-server4 on 127.0.0.1:8089),
    /// stopped again with `web/host.sh stop`.
    /// </summary>
    public sealed class WebHostFixture : IDisposable
    {
        public const string Address = "127.0.0.1:8089";

        private readonly string _script;

        public WebHostFixture()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Stops at the first ancestor holding web/host.sh. dir becomes null past the root,
            // which is the not-found case.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "web", "host.sh")))
            {
                dir = dir.Parent;
            }
            if (dir == null)
            {
                throw new InvalidOperationException("web/host.sh not found above " + AppDomain.CurrentDomain.BaseDirectory);
            }
            _script = Path.Combine(dir.FullName, "web", "host.sh");
            Run("start");
        }

        public void Dispose()
        {
            Run("stop");
        }

        private void Run(string command)
        {
            ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + _script + "\" " + command);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Both streams are read asynchronously before waiting, so a script that writes a
                // lot of output cannot block on a full pipe while this method waits for it to
                // exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Starting the host can take a while, hence a 180 second limit before the script
                // is killed.
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    throw new TimeoutException("web/host.sh " + command + " did not end");
                }
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("web/host.sh " + command + " failed: " + output.Result + error.Result);
                }
            }
        }
    }

    public class WebServiceTests : IClassFixture<WebHostFixture>
    {
        /// <summary>A client of WSexample.asmx, as wsdl.exe writes one.</summary>
        [WebServiceBinding(Name = "WSexampleSoap", Namespace = "http://yarpc.example.org/")]
        public class WSexampleClient : SoapHttpClientProtocol
        {
            [SoapDocumentMethod("http://yarpc.example.org/SayHelloWorld", RequestNamespace = "http://yarpc.example.org/", ResponseNamespace = "http://yarpc.example.org/")]
            public string SayHelloWorld(string clientName)
            {
                // Invoke sends the SOAP request named by the method's attribute and returns the
                // result values, with the return value first.
                return (string)Invoke("SayHelloWorld", new object[] { clientName })[0];
            }

            [SoapDocumentMethod("http://yarpc.example.org/GetSum", RequestNamespace = "http://yarpc.example.org/", ResponseNamespace = "http://yarpc.example.org/")]
            public long GetSum(int a, int b)
            {
                return (long)Invoke("GetSum", new object[] { a, b })[0];
            }

            [SoapDocumentMethod("http://yarpc.example.org/ReverseArray", RequestNamespace = "http://yarpc.example.org/", ResponseNamespace = "http://yarpc.example.org/")]
            public string[] ReverseArray(string[] array)
            {
                return (string[])Invoke("ReverseArray", new object[] { array })[0];
            }
        }

        public WebServiceTests(WebHostFixture host)
        {
        }

        [Fact]
        public void WSexampleAnswersSoapCalls()
        {
            WSexampleClient client = new WSexampleClient();
            client.Url = "http://" + WebHostFixture.Address + "/WSexample.asmx";
            client.Timeout = 60000;

            // GetSum returns long, so adding two int.MaxValue values gives 4294967294 instead of
            // wrapping.
            Assert.Equal(2L * int.MaxValue, client.GetSum(int.MaxValue, int.MaxValue));
            Assert.Equal(new[] { "c", "b", "a" }, client.ReverseArray(new[] { "a", "b", "c" }));
            Assert.Equal("Hello World from tests", client.SayHelloWorld("tests"));
        }

        [Fact]
        public void WebServicePerfTestAnswersThroughItsProxy()
        {
            WebServicePerfTest proxy = new WebServicePerfTest();
            proxy.Url = "http://" + WebHostFixture.Address + "/WebServicePerfTest.asmx";
            proxy.Timeout = 60000;

            // (long.MaxValue - 3) + 1 + 2 is exactly long.MaxValue, so the sum reaches the top of
            // the range without overflowing.
            Assert.Equal(long.MaxValue, proxy.TestMethod(new long[] { long.MaxValue - 3, 1, 2 }));
            Assert.Equal("Response: abc", proxy.testString("abc"));
            // The array result is the prefix followed by the elements joined together: "a" and "b"
            // give "Response: ab".
            Assert.Equal("Response: ab", proxy.testStringArray(new[] { "a", "b" }));
            Assert.Equal(1.5, proxy.testDouble(3, 0.5));
            proxy.testNothing();
        }

        [Fact]
        public void WSPerfTestClientGetsTheServiceSums()
        {
            WSPerfTest scenario = new WSPerfTest();
            scenario.PrepareTestData(1000);

            scenario.TestClient(TestCaseType.LONG_ARRAY, WebHostFixture.Address, 3, 1000);
            string[] result = scenario.Result().Split(';');
            // The result is a semicolon-separated line. Fields 0 to 3 must read WS, LONG_ARRAY,
            // 1000 and 3, matching the arguments. Field 5 is the sum 0 + 1 + ... + 999 = 499500.
            Assert.Equal(new[] { "WS", "LONG_ARRAY", "1000", "3" }, new[] { result[0], result[1], result[2], result[3] });
            Assert.Equal("499500", result[5]);

            scenario.TestClient(TestCaseType.DOUBLE, WebHostFixture.Address, 1, 1000);
            Assert.EndsWith(";500", scenario.Result());

            // The scenario acts only as a client here; asking it to start a server throws
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => scenario.StartServer(WebHostFixture.Address));
        }
    }
}
