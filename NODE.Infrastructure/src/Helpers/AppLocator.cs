/*
 * Each Check method reports one DAW as an AppInstallInfo. On macOS it looks for a matching app
 * bundle in /Applications. On other systems it walks the version folders under a vendor folder,
 * whose root is the real Windows folder or the matching folder inside the Wine drive_c. No state
 * is kept, so every call reads the disk again.
 */
using System.Runtime.InteropServices;

namespace NODE.Infrastructure.Helpers
{
    /// <summary>
    /// Finds the DAWs N.O.D.E works with in their standard install places: /Applications on macOS;
    /// ProgramData (Ableton) and Program Files\Steinberg (Cubase, Nuendo) on Windows, and on Linux
    /// the same folders inside the Wine prefix ($WINEPREFIX or ~/.wine), where these DAWs run.
    /// </summary>
    public static class AppLocator
    {
        public static AppInstallInfo CheckAbleton()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return FindMacApp("Ableton Live", "Ableton Live*.app");
            }
            // Ableton keeps its program in a Program subfolder of each version folder, while the
            // Steinberg calls pass no subfolder and search the version folder itself.
            return FindWindowsProgram("Ableton Live", Path.Combine(GetWindowsProgramData(), "Ableton"), "Live*", "Ableton Live*.exe", "Program");
        }

        public static AppInstallInfo CheckCubase()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return FindMacApp("Cubase", "Cubase*.app");
            }
            return FindWindowsProgram("Cubase", Path.Combine(GetWindowsProgramFiles(), "Steinberg"), "Cubase*", "Cubase*.exe");
        }

        public static AppInstallInfo CheckNuendo()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return FindMacApp("Nuendo", "Nuendo*.app");
            }
            return FindWindowsProgram("Nuendo", Path.Combine(GetWindowsProgramFiles(), "Steinberg"), "Nuendo*", "Nuendo*.exe");
        }

        private static AppInstallInfo FindMacApp(string name, string bundlePattern)
        {
            const string applications = "/Applications";
            if (Directory.Exists(applications))
            {
                // The bundle name that sorts last as text wins, e.g. "Cubase 14.app" over "Cubase
                // 13.app".
                string? bundle = Directory.GetDirectories(applications, bundlePattern).OrderDescending().FirstOrDefault();
                if (bundle != null)
                {
                    // Name becomes the bundle's own name without ".app", e.g. "Cubase 14", rather
                    // than the generic name passed in.
                    return new AppInstallInfo { Name = System.IO.Path.GetFileNameWithoutExtension(bundle), IsInstalled = true, Path = bundle };
                }
            }
            // When nothing is found, only the generic name is set, so IsInstalled stays false and
            // Path stays empty.
            return new AppInstallInfo { Name = name };
        }

        /// <summary>
        /// Looks for the program in each version folder (newest name first), e.g.
        /// ProgramData\Ableton\Live 12 Suite\Program\Ableton Live 12 Suite.exe.
        /// </summary>
        private static AppInstallInfo FindWindowsProgram(string name, string vendorFolder, string versionFolderPattern, string programPattern, string subFolder = "")
        {
            if (Directory.Exists(vendorFolder))
            {
                foreach (string versionFolder in Directory.GetDirectories(vendorFolder, versionFolderPattern).OrderDescending())
                {
                    string programFolder = System.IO.Path.Combine(versionFolder, subFolder);
                    // A version folder without the expected subfolder is skipped, and the next
                    // older name is tried.
                    if (!Directory.Exists(programFolder))
                    {
                        continue;
                    }
                    // If this folder holds no matching program, the loop moves on to the next
                    // version folder instead of failing.
                    string? program = Directory.GetFiles(programFolder, programPattern).FirstOrDefault();
                    if (program != null)
                    {
                        return new AppInstallInfo { Name = System.IO.Path.GetFileNameWithoutExtension(program), IsInstalled = true, Path = program };
                    }
                }
            }
            return new AppInstallInfo { Name = name };
        }

        private static string GetWindowsProgramData()
        {
            // The Check methods return early on macOS, so the Wine branch is reached only on
            // Linux.
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify)
                : System.IO.Path.Combine(GetWineDriveC(), "ProgramData");
        }

        private static string GetWindowsProgramFiles()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolderOption.DoNotVerify)
                : System.IO.Path.Combine(GetWineDriveC(), "Program Files");
        }

        private static string GetWineDriveC()
        {
            string? winePrefix = Environment.GetEnvironmentVariable("WINEPREFIX");
            // An empty WINEPREFIX counts as unset, so the default prefix ~/.wine is used.
            if (string.IsNullOrEmpty(winePrefix))
            {
                winePrefix = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".wine");
            }
            return System.IO.Path.Combine(winePrefix, "drive_c");
        }
    }
}
