using System;

using YaRpc.Transports;
using YaRpc.Core;


namespace YaRpc.Connections.Inproc
{
	public partial class YaRpcConnectionInproc: IYaRpcConnection
	{
		private YaRpcConnectionInproc()
		{
		}


		public static YaRpcConnectionInproc Default
		{
			get
			{
				return _default;
			}
		}


		public event EventHandler ConnectionClosed;


		private static YaRpcConnectionInproc _default = new YaRpcConnectionInproc();
	}
}
