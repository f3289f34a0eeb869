/*
 * Turns launch at login on or off for the current user through a value named N.O.D.E under the Run
 * key. Both methods return an empty string on success and a message when the key cannot be opened.
 */
using Microsoft.Win32;
using System.Diagnostics;

namespace NODE.Helpers;
public static class WindowsStartupManager
{
    // 🔹 Configuration
    private static readonly string appName = "N.O.D.E";
    private static readonly string registryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The path of the running executable, read once when the class is first used.
    /// </summary>
    private static readonly string appPath = Process.GetCurrentProcess().MainModule!.FileName;

    public static string EnableAutoStart()
    {
        // 🔹 Open registry key for auto-start (current user)
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true)!)
        {
            if (key == null)
            {
                return "Cannot open registry key";
            }

            // The quotes keep paths that contain spaces intact when the command is run at login.
            key.SetValue(appName, "\"" + appPath + "\""); // wrap in quotes as recommended
        }
        return "";
    }

    public static string DisableAutoStart()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true)!)
        {
            if (key == null)
            {
                return "Cannot open registry key";
            }

            // With throwOnMissingValue false, disabling when start at login was never enabled is a
            // no-op.
            key.DeleteValue(appName, throwOnMissingValue: false);
        }
        return "";
    }
}
