namespace YaRpc.Core
{
    /// <summary>
    /// <para>
    /// Describes a current state of a YaRpc connection.
    /// </para>
    /// </summary>
    public enum YaRpcConnectionState : uint
    {
        /// <summary>
        /// <para>The connection is not initialized.</para>
        /// <para>This is a static value.</para>
        /// </summary>
        None = 0,

        /// <summary>
        /// <para>The connection is currently being initialized.</para>
        /// <para>This is a static value.</para>
        /// </summary>
        Intializing = 1,

        /// <summary>
        /// <para>Connection is open, and communication messages may be transferred via this connection.</para>
        /// </summary>
        Open = 4,

        /// <summary>
        /// <para>Connection was (or is about to be) closed, and the underlying connection links have
        /// been already unlinked. This is a terminating state.</para>
        /// </summary>
        Closed = 8,
    }
}
