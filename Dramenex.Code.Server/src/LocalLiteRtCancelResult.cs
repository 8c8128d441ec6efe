/*
 * Possible results of a request to cancel a local LiteRT operation.
 */
namespace Dramenex.Code.Server
{
    internal enum LocalLiteRtCancelResult
    {
        NoActiveOperation,
        Cancelled,
        ModelMismatch
    }
}
