namespace NODE.Infrastructure.Services;

/// <summary>
/// Logging contract. Every message is also raised through DebugLogEvent. The prefix defaults to an
/// empty string, so callers may leave it out. The methods differ only in severity and display
/// colour.
/// </summary>
public interface ILoggerService
{
    /// <summary>
    /// Occurs when a new log event is raised, providing the debug message.
    /// </summary>
    event EventHandler<string>? DebugLogEvent;

    /// <summary>
    /// Logs a message with informational style (gray).
    /// </summary>
    void Log(string message, string prefix = "");

    /// <summary>
    /// Logs a debug message with a blue background.
    /// </summary>
    void LogDebug(string message, string prefix = "");

    /// <summary>
    /// Logs a warning message with an orange background.
    /// </summary>
    void LogWarning(string message, string prefix = "");

    /// <summary>
    /// Logs an error message with a red background.
    /// </summary>
    void LogError(string message, string prefix = "");
}
