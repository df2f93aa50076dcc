using System;

namespace YaRpc.Core
{
    /// <summary>
    /// <para>Describes specific attributes of a remote call method.</para>
    /// </summary>
    [Flags]
    public enum YaRpcMethodFlags
    {
        /// <summary>
        /// <para>No specific method attributes specified.</para>
        /// </summary>
        None = 0x00000000,

        /// <summary>
        /// <para>Method is flagged as asynchronous.</para>
        /// </summary>
        Asynchronous = 0x00000001,

        /// <summary>
        /// <para>Method does not allow (in any case) to call any other remote methods, when yet not finished (this method is nested by the remote caller).</para>
        /// <para>Note that this method shall always execute at least as general as associated 'YaRpcRequestFlags.NoLocalNesting' flag (this also includes that when in conflict state, the method shall not be called at all).</para>
        /// </summary>
        /// <seealso cref="FailWhenCallToNestNotAvailable"/>
        NoNesting = 0x00000002,

        /// <summary>
        /// <para>The method will not block the processing, so it's safe for thread pool implementation
        /// which utilizes only limited amount of threads.</para>
        /// </summary>
        FastExecution = 0x00000004,

        /// <summary>
        /// <para>The method has lots of small arguments, majority has by-reference arguments, or call has immense parameters compared
        /// to their time execution.</para>
        /// </summary>
        SlowDeserialization = 0x00000008,

        /// <summary>
        /// <para>When there is no free worker to execute this new request, do not raise exception to the client
        /// side but return an internal call deny instead.</para>
        /// <para>Use for request processing that will be periodically repeated when
        /// no free resources are available, and error shall not raise an exception (e.g. telemetry heartbeat messages).</para>
        /// </summary>
        FailWhenCallToNestNotAvailable = 0x00000010,

        /// <summary>
        /// <para>Do not send exception in response when input serialized size is different to what current version of executable
        /// expects them to be.</para>
        /// </summary>
        ExactInputsMatch = 0x00000020,

        /// <summary>
        /// <para>Do not send exception in response when output serialized size is different to what calling side expects them to be.</para>
        /// </summary>
        ExactOutputsMatch = 0x00000040,
    }
}
