using YaRpc.Core;
using YaRpc.Serialization;


namespace YaRpc.Connections.XmlRpc
{
	public partial class YaRpcConnectionXmlRpc: YaRpcConnectionHttpBase
	{
	}
}
