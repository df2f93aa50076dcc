namespace YaRpc.Connections.JavaRmi
{
    public class YaRpcConnectionJavaRmi : YaRpcConnectionBase
    {
    }
}
