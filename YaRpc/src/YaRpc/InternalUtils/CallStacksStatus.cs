/*
 * Status codes for call-stack bookkeeping; apart from Success (0), every member is a distinct
 * single bit, all fitting a short.
 */
namespace YaRpc.InternalUtils
{
    internal enum CallStacksStatus : short
    {
        Success = 0,
        SuccessStackRended = 1,
        CallNotFound = 2,
        CallNotTopMost = 4,
        CallAlreadyPresent = 8,
        CallConnectionMismatch = 16,
        CausalCallNotFound = 32,
        CausalCallNotTopMost = 64,
        CausalCallConnectionMismatch = 128,
        ConnectionNotFound = 256,
    }
}
