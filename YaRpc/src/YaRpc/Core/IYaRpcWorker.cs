using System;
using System.Threading;

namespace YaRpc.Core
{
    /// <summary>
    /// <para>Provides method to allow the original asynchronous call to be passed to a user-defined worker context.</para>
    /// <para>Users of YaRpc may write own implementations in order to provide their own threading infrastructure (thread pool).</para>
    /// </summary>
    public interface IYaRpcWorker : IDisposable
    {
        /// <summary>
        /// <para>Queues the asynchronous worker item to the worker context. This method shall not wait until the work items are finished.</para>
        /// </summary>
        /// <param name="workItem">A callback object.</param>
        /// <param name="state">An optional context state.</param>
        void QueueWorkItem(WaitCallback workItem, object state);
    }
}
