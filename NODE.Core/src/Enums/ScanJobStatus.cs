/*
 * Seven scan job states, numbered 0 to 6 in declaration order.
 */
namespace NODE.Core.Enums
{
    public enum ScanJobStatus
    {
        Queued,
        QueuedForMapping,
        InProgress,
        Completed,
        Failed,
        NotFound,
        ForceRemapping
    }
}
