/*
 * Five sync states, from NotChecked (0) to TryAgainOnRestart (4).
 */
namespace NODE.Core.Enums;

public enum SyncStatus
{
    NotChecked,
    Checked,
    FailedUpload,
    DontSync,
    TryAgainOnRestart
}
