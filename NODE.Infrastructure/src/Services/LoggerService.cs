/*
 * Writes timestamped lines to one log file and keeps earlier runs as separate files. On
 * construction it renames an existing log by the timestamp on its first line, deletes rotated
 * files older than seven days, and then writes system details. Log, LogDebug, LogWarning and
 * LogError all go through WriteLog, which drops debug lines unless debug mode is on and appends
 * under a per-instance lock.
 */
using System;
using System.Globalization;
using System.Linq;

namespace NODE.Infrastructure.Services
{
    public class LoggerService : ILoggerService
    {
        private readonly string _logFilePath;
        private readonly bool _isDebugMode;

        public event EventHandler<string> DebugLogEvent;

        private readonly object _lock = new object();

        public LoggerService(string logFilePath, bool isDebugMode)
        {
            _logFilePath = logFilePath;
            _isDebugMode = isDebugMode;

            if (System.IO.File.Exists(_logFilePath))
            {
                var firstLine = System.IO.File.ReadLines(_logFilePath).FirstOrDefault();
                if (firstLine != null)
                {
                    try
                    {
                        // The text before the first '[' is the DateTime.Now stamp that WriteLog
                        // puts at the start of every line, so changing that line layout breaks
                        // this parse. A line with no '[' makes IndexOf return -1 and Substring
                        // throw; the catch logs that and the file stays where it is.
                        var timestampString = firstLine.Substring(0, firstLine.IndexOf('[')).Trim();
                        DateTime timestamp = DateTime.Parse(timestampString);
                        // The stamp is appended to the full path, so a log named NODE.log becomes
                        // NODE.log_yyyy-MM-dd-HH-mm-ss.log in the same folder.
                        string newFileName = $"{_logFilePath}_{timestamp:yyyy-MM-dd-HH-mm-ss}.log";
                        System.IO.File.Move(_logFilePath, newFileName);
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error renaming old log file: {ex.Message}");
                    }
                }
            }
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(_logFilePath)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_logFilePath));
            }

            var logFiles = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(_logFilePath), "NODE*.log");
            foreach (var file in logFiles)
            {
                try
                {
                    // Takes the 19 characters after the last underscore, which is exactly the
                    // length of yyyy-MM-dd-HH-mm-ss. Names without such a stamp throw here or in
                    // ParseExact, and those files are kept while the error is logged.
                    string dateString = file.Substring(file.LastIndexOf('_') + 1, 19);
                    DateTime fileDate = DateTime.ParseExact(dateString, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                    // Only rotated files stamped more than seven days before now are removed.
                    if (fileDate < DateTime.Now.AddDays(-7))
                    {
                        System.IO.File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    LogError($"Error deleting old log file: {ex.Message}");
                }
            }

            // Runs after rotation, so these three SYSTEM lines start the fresh log file.
            WriteSystemInfo();
        }

        public void Log(string message, string prefix = "")
        {
            WriteLog(LogLevel.Info, message, prefix);
        }

        public void LogDebug(string message, string prefix = "")
        {
            WriteLog(LogLevel.Debug, message, prefix);
        }

        public void LogWarning(string message, string prefix = "")
        {
            WriteLog(LogLevel.Warning, message, prefix);
        }

        public void LogError(string message, string prefix = "")
        {
            WriteLog(LogLevel.Error, message, prefix);
        }

        private void WriteLog(LogLevel level, string message, string prefix)
        {
            // Only log debug messages if debug mode is enabled
            if (!_isDebugMode && level == LogLevel.Debug)
                return;

            var logMessage = $"{DateTime.Now} [{level.ToString()}] [{prefix}] {message}";

            // Lock to prevent multiple threads from writing to the file at the same time
            lock (_lock)
            {
                // The file is opened and closed for each line, so every write reaches disk at once
                // and the file is created if it is absent.
                using (var writer = new System.IO.StreamWriter(_logFilePath, append: true))
                {
                    writer.WriteLine(logMessage);
                }
            }
        }

        private void WriteSystemInfo()
        {
            string prefix = "SYSTEM";
            string message = "Command Line: " + Environment.CommandLine;
            Log(message, prefix);
            message = $"OS: {Environment.OSVersion}";
            Log(message, prefix);
            message = $"Processor: {Environment.ProcessorCount} cores";
            Log(message, prefix);
        }
    }
}
