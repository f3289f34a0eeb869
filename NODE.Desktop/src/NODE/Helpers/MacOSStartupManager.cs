using System;
using System.Diagnostics;
using System.IO;

namespace NODE.Helpers;
public static class MacOSStartupManager
{
    static readonly string appPath =
        Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));

    public static string EnableAutoStart()
    {
        string appName = Path.GetFileNameWithoutExtension(appPath);

        string script =
            $"tell application \"System Events\" to " +
            $"make login item at end with properties " +
            $"{{name:\"{appName}\", path:\"{appPath}\", hidden:false}}";

        return RunAppleScript(script);
    }

    public static string DisableAutoStart()
    {
        string appName = Path.GetFileNameWithoutExtension(appPath);

        string script =
            $"tell application \"System Events\" to " +
            $"delete login item \"{appName}\"";

        return RunAppleScript(script);
    }

    static string RunAppleScript(string script)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "/usr/bin/osascript",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-e");
        psi.ArgumentList.Add(script);

        using var process = Process.Start(psi);
        string err = process.StandardError.ReadToEnd();
        process.WaitForExit();

        return err; // empty = success
    }
}
