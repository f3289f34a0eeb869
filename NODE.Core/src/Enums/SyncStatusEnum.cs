/*
 * Nineteen sync states numbered 0 to 18 in declaration order, with NotSynced as the default 0.
 */
namespace NODE.Core.Enums
{
    public enum SyncStatusEnum
    {
        NotSynced,
        Pending,
        SentToQueue,
        Queued,
        Processing,
        Completed,
        CompletedWithIssues,
        FailedInCloud,
        FailedFetching,
        NotInCloud,
        Synced,
        CloudSynced,
        UploadFailed,
        StatusChangeFailed,
        FullySynced,
        InServer,
        Uploading,
        Parsing,
        ParsingFailed,
    }
}
