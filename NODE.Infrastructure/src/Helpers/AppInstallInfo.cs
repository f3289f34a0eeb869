namespace NODE.Infrastructure.Helpers
{
    /// <summary>
    /// Whether a DAW was found on this computer, and where.
    /// </summary>
    public class AppInstallInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool IsInstalled { get; set; }
        /// <summary>
        /// The program file or app bundle found; empty when not installed.
        /// </summary>
        public string Path { get; set; } = string.Empty;
    }
}
