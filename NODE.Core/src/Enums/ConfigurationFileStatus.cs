/*
 * Four configuration file states, with Pending as 0.
 */
namespace NODE.Core.Enums;

public enum ConfigurationFileStatus
{
    Pending,
    Created,
    Failed,
    WillNotOverwrite
}
