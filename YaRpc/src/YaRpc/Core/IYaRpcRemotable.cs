using System;

namespace YaRpc.Core
{
    /// <summary>
    /// <para>Provides functionality to allow the specific worker object to serve remote requests, arriving from the remote connections.
    ///  They are received, deserialized, responded and sent back by the YaRpc infrastructure.</para>
    /// <para>Please note the generic way on how YaRpc serves the remote requests is scalable and light with respect to resources consumptions.
    /// Client code is not supposed to serve remote request by itself.</para>
    /// <para>That said, this interface shall be implemented by the YaRpc library provider (e.g. via YaRpcMethodAttribute attributes),
    /// rather than by a user directly.</para>
    /// <para>See the YaRpc Documentation for more information on how to create a YaRpc-remotable objects.</para>
    /// </summary>
    public interface IYaRpcRemotable
    {
        // Querying
        /// <summary>
        /// <para>Gets the unique object key of the specific worker object (unique for the respective worker object manager class).</para>
        /// </summary>
        string ObjectKey { get; }

        /// <summary>
        /// <para>Retrieves the method descriptor of the requested method.</para>
        /// </summary>
        /// <param name="methodKey">The method key.</param>
        /// <returns>An object that represents the method descriptor
        /// or <b>null</b> if the given method key cannot be mapped to any existing methodn</returns>
        /// <param name="connection">The connection being queryied.</param>
        /// <param name="worker">The object that shall be used for computing the hash key and serving the requests.</param>
        YaRpcMethodDefinition GetMethodDefinition(string methodKey, IYaRpcConnection connection, out IYaRpcWorker worker);

        // Synchronous serving
        /// <summary>
        /// <para>Executes a desired remote method figured out from the given request message serialized
        /// into the request stream, and serializes the output parameters into the destination response stream.</para>
        /// </summary>
        /// <param name="request">A YaRpc request incomming from a remote side.</param>
        /// <param name="connection">The connection that enables intervening nested YaRpc communication.</param>
        /// <returns>A response representing the result and outputs of the given request.</returns>
        YaRpcResponse ExecuteRequest(YaRpcRequest request, IYaRpcConnection connection);

        // Asynchronous serving
        /// <summary>
        /// <para>Executes a desired remote method figured out from the given request message serialized into the request
        /// stream, and serializes the output parameters into the destination response stream. A request from the request
        /// object manager is being processed.</para>
        /// </summary>
        /// <param name="request">A YaRpc request incomming from a remote side.</param>
        /// <param name="connection">The connection that enables intervening nested YaRpc communication.</param>
        /// <param name="callback">An optional callback object.</param>
        /// <param name="state">An optional context state.</param>
        /// <returns>An object representing the state of the operation of the serving the request.</returns>
        IAsyncResult BeginExecuteRequest(YaRpcRequest request, IYaRpcConnection connection, AsyncCallback callback, object state);

        /// <summary>
        /// <para>Ends executing a desired remote method figured out from the original request message retrieved
        /// by the C:BeginExecuteRequest(), and serializes the possible output arguments into the destination response stream.</para>
        /// </summary>
        /// <param name="asyncResult">An object representing the state of the asynchronous operation of serving the request.</param>
        /// <returns>A response representing the result and outputs of the given request.</returns>
        YaRpcResponse EndExecuteRequest(IAsyncResult asyncResult);
    }
}
