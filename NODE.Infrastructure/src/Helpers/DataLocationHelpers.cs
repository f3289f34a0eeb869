using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace NODE.Infrastructure.Helpers
{
    /// <summary>
    /// Where N.O.D.E keeps its data (databases, settings.json, log, screenshots): Windows under
    /// local app data, macOS under Application Support, Linux under the user's config folder.
    /// </summary>
    public static class DataLocationHelpers
    {
        private const string AppFolderName = "NODE";

        public static string GetWorkingDirectory()
        {
            string baseDirectory;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                baseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), "Library", "Application Support");
            }
            else
            {
                // $XDG_CONFIG_HOME, or ~/.config when it is not set. DoNotVerify: the folder may not
            // exist yet.
                baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            }

            return Path.Combine(baseDirectory, AppFolderName);
        }

        public static void CreateWorkingDirectory()
        {
            Directory.CreateDirectory(GetWorkingDirectory());
        }

        /// <summary>
        /// Turns a configured database (a file name, a path, or a full SQLite connection string)
        /// into a connection string; a relative file is placed in the working directory. Only the
        /// path is built, so the folder does not need to exist yet.
        /// </summary>
        public static string GetSqliteConnectionString(string? databaseSetting)
        {
            if (string.IsNullOrWhiteSpace(databaseSetting))
            {
                throw new ArgumentException("No SQLite database is configured.", nameof(databaseSetting));
            }

            var builder = new SqliteConnectionStringBuilder(databaseSetting.Contains('=') ? databaseSetting : $"Data Source={databaseSetting}");
            builder.DataSource = Path.Combine(GetWorkingDirectory(), builder.DataSource);
            return builder.ToString();
        }
    }
}
