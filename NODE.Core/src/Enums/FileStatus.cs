/*
 * Five file states, with NotSet as the default 0.
 */
namespace NODE.Core.Enums;

public enum FileStatus
{
    NotSet,
    DoesNotExist,
    CanBeModified,
    IsUserCreated,
    ShouldNotBeModified
}
