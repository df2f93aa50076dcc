/*
 * Adds no members; all behavior comes from YaRpcConnectionHttpBase unchanged.
 */
using YaRpc.Core;
using YaRpc.Serialization;

namespace YaRpc.Connections.Soap
{
	public class YaRpcConnectionSoap: YaRpcConnectionHttpBase
	{
        public YaRpcConnectionSoap()
        {
        }
    }
}
