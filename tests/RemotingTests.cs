/*
 * Runs the .NET Remoting scenarios of the test programs under mono. A class fixture starts the
 * remoting server as a child process, waits for its prompt and registers a TCP client channel. The
 * tests then either run the client programs to completion and match their captured output, or call
 * the server object directly through Activator.GetObject. Start is shared by the fixture and Run:
 * it merges stdout and stderr into one StringBuilder and can signal when a line starting with
 * "Press enter" appears. The fixture stops the server by sending it an empty line and kills it if
 * it does not exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace YaRpc.Tests
{
    /// <summary>
    /// `mono Tests.exe REM SERVER RemotingServer.config` (tcp://127.0.0.1:8085) as a child process, stdin held open.
    /// </summary>
    public sealed class RemotingServerFixture : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        private readonly Process _server;
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Registered only after the server is up, and unregistered in Dispose before the server is
        /// stopped.
        /// </summary>
        private readonly IChannel _clientChannel = new TcpClientChannel("RemotingTests", null);

        public RemotingServerFixture()
        {
            ManualResetEvent started = new ManualResetEvent(false);
            _server = RemotingTests.Start(Path.Combine(Dir, "Tests.exe"), "REM SERVER RemotingServer.config", Dir, _output, started);
            // On timeout the fixture tears itself down first, so the child does not outlive a
            // failed construction. The captured output goes into the exception message.
            if (!started.WaitOne(TimeSpan.FromSeconds(30)))
            {
                Dispose();
                throw new InvalidOperationException("The REM server did not start: " + _output);
            }
            ChannelServices.RegisterChannel(_clientChannel, false);
        }

        public void Dispose()
        {
            // The check lets Dispose also run from the constructor's failure path, before the
            // channel was registered.
            if (ChannelServices.GetChannel(_clientChannel.ChannelName) != null)
            {
                ChannelServices.UnregisterChannel(_clientChannel);
            }
            try
            {
                // The server waits for Enter after printing its prompt, so an empty line asks it
                // to exit. Killing it is the fallback after 5 seconds.
                _server.StandardInput.WriteLine();
                if (!_server.WaitForExit(5000))
                {
                    _server.Kill();
                    _server.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
                // already gone
            }
            _server.Dispose();
        }
    }

    public class RemotingTests : IClassFixture<RemotingServerFixture>
    {
        public RemotingTests(RemotingServerFixture server)
        {
        }

        [Fact]
        public void RemPerfClientGetsTheSumsFromTheServer()
        {
            string output = Run(Path.Combine(RemotingServerFixture.Dir, "Tests.exe"), "REM CLIENT RemotingClient.config 2", RemotingServerFixture.Dir);

            foreach (long size in new long[] { 10, 100, 1000, 10000, 100000 })
            {
                // Each size must appear in exactly two lines whose last field is the sum
                // size*(size-1)/2, for example 45 for 10 and 4999950000 for 100000. size is long,
                // so that product does not overflow int.
                Regex line = new Regex(@"^\d+;REM;LONG_ARRAY;" + size + @";100;[\d.]+;" + size * (size - 1) / 2 + "$", RegexOptions.Multiline);
                Assert.True(line.Matches(output).Count == 2, output);
            }
        }

        [Fact]
        public void ClientExeCallsRObject()
        {
            string output = Run(Path.Combine(RemotingServerFixture.Dir, "Client.exe"), "", RemotingServerFixture.Dir);

            Assert.Contains("Remote procedure 'SayHelloWorld' called.", output);
            Match sum = Regex.Match(output, @"'GetSum\((\d+), (\d+)\)' returns: (\d+)");
            Assert.True(sum.Success, output);
            Assert.Equal(long.Parse(sum.Groups[1].Value) + long.Parse(sum.Groups[2].Value), long.Parse(sum.Groups[3].Value));
            // Carriage returns are dropped so the exact line comparison below holds whatever line
            // ending the client writes. The four lines after the header must hold the array in
            // reverse order.
            string[] lines = output.Replace("\r", "").Split('\n');
            int reversed = Array.IndexOf(lines, "Remote procedure 'reverseArray' returns: ");
            Assert.True(reversed > 0, output);
            Assert.Equal(new[] { "last", "third", "second", "first" }, lines.Skip(reversed + 1).Take(4).ToArray());
        }

        [Fact]
        public void RemotingPerfTestSumsRemotely()
        {
            RemoteObject.RemotingPerfTest remote = (RemoteObject.RemotingPerfTest)Activator.GetObject(
                typeof(RemoteObject.RemotingPerfTest), "tcp://127.0.0.1:8085/RemotingPerfTest.rem");

            Assert.Equal(15L, remote.TestMethod(new long[] { 1, 2, 3, 4, 5 }));
        }

        internal static Process Start(string exe, string args, string dir, StringBuilder output, ManualResetEvent started)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process process = new Process { StartInfo = info };
            DataReceivedEventHandler onData = (sender, e) =>
            {
                // The output and error handlers run on other threads, so every append and the
                // final read lock the same builder.
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
                // e.Data is null when a stream ends. AppendLine still accepts it, but only a real
                // line can trigger the start signal.
                if (started != null && e.Data != null && e.Data.StartsWith("Press enter"))
                {
                    started.Set();
                }
            };
            process.OutputDataReceived += onData;
            process.ErrorDataReceived += onData;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static string Run(string exe, string args, string dir)
        {
            StringBuilder output = new StringBuilder();
            using (Process process = Start(exe, args, dir, output, null))
            {
                // Closing stdin right away lets a program that waits for Enter finish on its own.
                process.StandardInput.Close();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(exe + " did not end: " + output);
                }
                // After the timed wait succeeds, the wait without a timeout also waits for the
                // redirected output handlers to drain, so the returned text is complete.
                process.WaitForExit();
            }
            lock (output)
            {
                return output.ToString();
            }
        }
    }
}
