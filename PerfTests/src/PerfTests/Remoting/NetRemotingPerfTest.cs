using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using PerfTests.Tools;

namespace PerfTests.Remoting
{
  /// <summary>
  /// Perf test over .NET Remoting; server and client are set up from Remoting configuration files.
  /// </summary>
  class NetRemotingPerfTest : PerfTestScenario
  {
    // Remoting refuses a second configuration of the same type in a process,
    // and several client threads (each with its own scenario) run at once.
    private static readonly object _clientConfigLock = new object();
    /// <summary>
    /// Set once per process. Later calls reuse the first configuration and ignore their own
    /// configFile.
    /// </summary>
    private static bool _clientConfigured;

    private readonly List<IChannel> _channels = new List<IChannel>();

    public NetRemotingPerfTest()
      : base("REM")
    {
    }

    public override void StartServer(string configFile)
    {
      // Only the channels this configuration adds are kept, so StopServer leaves channels
      // registered elsewhere alone.
      List<IChannel> before = new List<IChannel>(ChannelServices.RegisteredChannels);
      RemotingConfiguration.Configure(configFile, false);
      foreach (IChannel channel in ChannelServices.RegisteredChannels)
      {
        if (!before.Contains(channel))
        {
          _channels.Add(channel);
        }
      }
    }

    public override void StopServer()
    {
      foreach (IChannel channel in _channels)
      {
        ChannelServices.UnregisterChannel(channel);
      }
      _channels.Clear();
    }

    protected override object GetProxy(string configFile)
    {
      lock (_clientConfigLock)
      {
        if (!_clientConfigured)
        {
          RemotingConfiguration.Configure(configFile, false);
          _clientConfigured = true;
        }
      }
      // new yields a remote proxy only when the configuration registers RObject as a client type;
      // otherwise the calls run locally.
      return new RObjects.RObject();
    }
  }
}
