namespace YaRpc.Core
{
    /// <summary>
    /// <para>This delegate is used when raising an event about a new connection is being accepted by the transport listener.</para>
    /// </summary>
    /// <param name="connection">The new YaRpc connection that has quiered for service.</param>
    /// <param name="state">An optional context state, as provided to the 'Transports.IYaRpcTransport.StartListening'
    /// method (as 'callbackState' parameter).</param>
    /// <see cref="YaRpc.Transports.IYaRpcTransport.StartListening"/>
    public delegate void YaRpcConnectionAccepted(IYaRpcConnection connection, object state);
}
