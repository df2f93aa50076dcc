/*
 * Checks YNP over SSL against plain YNP. One stub registered in the global object registry is
 * served by an SSL listener and a plain listener at once, so the same proxy calls can be compared
 * across both. The server gets the PKCS#12 certificate and its password from ServerParameters. A
 * client trusts the self-signed certificate only when given its public part. A second test shows
 * that a client without that certificate, and a plain client on the SSL port, both fail. Waits are
 * bounded by Bound, so a hung handshake or call fails the test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using YaRpc.Core;
using YaRpc.Tools;

namespace YaRpc.Tests
{
    public interface ISslEcho
    {
        [YaRpcMethod]
        string Echo(string text);

        [YaRpcMethod]
        long Sum(long[] values);
    }

    public class SslEchoStub : YaRpcStub, ISslEcho
    {
        public SslEchoStub(string objectKey) : base(objectKey)
        {
        }

        public string Echo(string text)
        {
            return "echo:" + text;
        }

        public long Sum(long[] values)
        {
            long sum = 0;
            foreach (long value in values)
                sum += value;
            return sum;
        }
    }

    public class SslEchoProxy : YaRpcProxy, ISslEcho
    {
        public SslEchoProxy(IYaRpcConnection connection, string objectKey) : base(connection, objectKey)
        {
        }

        public string Echo(string text)
        {
            return (string) YaRpcRemoteCall("Echo", text);
        }

        public long Sum(long[] values)
        {
            return (long) YaRpcRemoteCall("Sum", (object) values);
        }
    }

    /// <summary>
    /// YNP over SSL (ynp+ssl) through YaRpcTransportTcpSsl, with the test certificate
    /// under tests/ssl (server.pfx, password "yarpc-test"; server.cer its public part).
    /// </summary>
    public class SslTransportTests
    {
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

        private static string SslDir()
        {
            // Walks up from the output directory to the first ancestor holding ssl/server.pfx, so
            // the certificates are found wherever the build places its binaries. Reaching the root
            // without a match throws.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "ssl");
                if (File.Exists(Path.Combine(candidate, "server.pfx")))
                    return candidate;
            }
            throw new FileNotFoundException("tests/ssl/server.pfx not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        private static Dictionary<string, object> ServerParameters()
        {
            return new Dictionary<string, object>
            {
                { "ssl_certificate", Path.Combine(SslDir(), "server.pfx") },
                { "ssl_certificate_password", "yarpc-test" },
            };
        }

        [Fact]
        public async Task CallOverSslReturnsTheSameAsOverYnp()
        {
            const string sslAddress = "ynp+ssl://127.0.0.1:17235";
            const string plainAddress = "ynp://127.0.0.1:17237";
            SslEchoStub stub = new SslEchoStub("SslTransportTests.Echo");
            Assert.True(stub.RegisterToYaRpc());
            // Both listeners serve the one registered stub, since registration is not tied to a
            // listener.
            YaRpcManager.StartListening(sslAddress, ServerParameters());
            YaRpcManager.StartListening(plainAddress);
            try
            {
                // The client is given the server's public certificate. The second test shows that
                // without it the self-signed certificate is refused.
                Dictionary<string, object> clientParameters = new Dictionary<string, object>
                {
                    { "ssl_certificate", Path.Combine(SslDir(), "server.cer") },
                };
                IYaRpcConnection sslConnection = YaRpcManager.Connect(sslAddress, clientParameters);
                IYaRpcConnection plainConnection = YaRpcManager.Connect(plainAddress);
                try
                {
                    SslEchoProxy overSsl = new SslEchoProxy(sslConnection, "SslTransportTests.Echo");
                    SslEchoProxy overYnp = new SslEchoProxy(plainConnection, "SslTransportTests.Echo");
                    // These payloads are far larger than a small message: a 200000-character
                    // string, and the longs 0..49999, whose sum is 49999*50000/2 = 1249975000.
                    string big = new string('x', 200000);
                    long[] values = new long[50000];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = i;

                    Assert.Equal("echo:hello", overSsl.Echo("hello"));
                    Assert.Equal(overYnp.Echo("hello"), overSsl.Echo("hello"));
                    Assert.Equal(overYnp.Echo(big), overSsl.Echo(big));
                    Assert.Equal(1249975000L, overSsl.Sum(values));
                    Assert.Equal(overYnp.Sum(values), overSsl.Sum(values));

                    // concurrent calls share the connection: their sends must not interleave
                    Task<string>[] calls = new Task<string>[8];
                    for (int i = 0; i < calls.Length; i++)
                    {
                        // Each call gets its own character and its own length (30000 + i), so
                        // frames mixed between calls would show up as a wrong echo at some index.
                        // text is declared inside the loop so every lambda captures its own
                        // string.
                        string text = new string((char) ('a' + i), 30000 + i);
                        calls[i] = Task.Run(() => overSsl.Echo(text));
                    }
                    Task all = Task.WhenAll(calls);
                    // WhenAny against a Bound delay returns the delay if the calls hang. Asserting
                    // that all calls finished first turns a deadlock into a failure.
                    Assert.Same(all, await Task.WhenAny(all, Task.Delay(Bound)));
                    for (int i = 0; i < calls.Length; i++)
                        Assert.Equal("echo:" + new string((char) ('a' + i), 30000 + i), await calls[i]);
                }
                finally
                {
                    // Connections close before the listeners stop, and the stub is unregistered
                    // last, in reverse order of setup.
                    sslConnection.Close(false);
                    plainConnection.Close(false);
                }
            }
            finally
            {
                YaRpcManager.StopListening(sslAddress, false);
                YaRpcManager.StopListening(plainAddress, false);
                stub.UnregisterFromYaRpc();
            }
        }

        [Fact]
        public async Task UntrustedCertificateAndPlainClientAreRefused()
        {
            // This test uses its own port, so its listener does not collide with the other test's
            // listener.
            const string sslAddress = "ynp+ssl://127.0.0.1:17236";
            SslEchoStub stub = new SslEchoStub("SslTransportTests.Refused");
            Assert.True(stub.RegisterToYaRpc());
            YaRpcManager.StartListening(sslAddress, ServerParameters());
            try
            {
                // the self-signed certificate does not validate and the client was not given it
                Task untrusted = Task.Run(() => YaRpcManager.Connect(sslAddress, null));
                // Connect runs on a task so the wait can be bounded. The task must fault, which
                // leaves the refusal in Exception.
                Assert.Same(untrusted, await Task.WhenAny(untrusted, Task.Delay(Bound)));
                Assert.NotNull(untrusted.Exception);

                // a plain ynp client talks to the ynp+ssl server
                Task<string> plain = Task.Run(() =>
                {
                    // This uses the same port as the SSL listener but the plain scheme, so the
                    // call must fail rather than return an echo.
                    IYaRpcConnection connection = YaRpcManager.Connect("ynp://127.0.0.1:17236");
                    try
                    {
                        return new SslEchoProxy(connection, "SslTransportTests.Refused").Echo("hello");
                    }
                    finally
                    {
                        connection.Close(false);
                    }
                });
                Assert.Same(plain, await Task.WhenAny(plain, Task.Delay(Bound)));
                Assert.NotNull(plain.Exception);
            }
            finally
            {
                YaRpcManager.StopListening(sslAddress, false);
                stub.UnregisterFromYaRpc();
            }
        }
    }
}
