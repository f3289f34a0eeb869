using System.Reflection;
using System.Runtime.InteropServices;

namespace NODE.Infrastructure.Helpers
{
    /// <summary>
    /// Locations and facts about the installed program itself.
    /// </summary>
    public static class AppDataHelper
    {
        /// <summary>
        /// The folder the program runs from; Resources/ and the scanner programs ship beside it.
        /// </summary>
        public static string GetProgramDirectory()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// The current run's log file; LoggerService archives earlier runs beside it as NODE*.log.
        /// </summary>
        public static string GetLogFile()
        {
            return Path.Combine(DataLocationHelpers.GetWorkingDirectory(), "NODE.log");
        }

        /// <summary>
        /// The program's version as major.minor.build, e.g. "1.4.2".
        /// </summary>
        public static string GetAppVersion()
        {
            Version? version = (Assembly.GetEntryAssembly() ?? typeof(AppDataHelper).Assembly).GetName().Version;
            return version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>
        /// The system's standard VST3 folder.
        /// </summary>
        public static string GetDefaultVST3PluginsDirectory()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolderOption.DoNotVerify), "VST3");
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "/Library/Audio/Plug-Ins/VST3";
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".vst3");
        }
    }
}
