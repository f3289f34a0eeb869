using System.Reflection;
using System.Runtime.InteropServices;
/// <summary>
/// Provides a mechanism to manually load native dependencies used by the application, ensuring that the correct
/// platform-specific libraries are resolved and loaded at runtime.
/// </summary>
/// <remarks>The NativeDllLoader class is responsible for setting up a custom import resolver for native
/// libraries required by the application, such as libusb and rtmidi. This replaces the need to explicitly use the
/// DllImport attribute by manually resolving the correct library file for the current platform and loading it into the
/// process. It should be initialized before any native functionality is accessed, typically during application
/// startup.</remarks>
public static class NativeDllLoader
{
    /// <summary>
    /// The resolver compares names case-insensitively against these, so DllImport declarations must
    /// use exactly these base names.
    /// </summary>
    private const string LIBUSB_NAME = "libusb-1.0.0";
    private const string RTMIDI_NAME = "rtmidi";

    /// <summary>
    /// Runs once, on first touch of the type; the resolver covers only this assembly's DllImport
    /// calls.
    /// </summary>
    static NativeDllLoader()
    {
        NativeLibrary.SetDllImportResolver(typeof(NativeDllLoader).Assembly, (name, assembly, searchPath) =>
        {
            // The program's own folder, also when it runs as `dotnet NODE.dll` (where ProcessPath
            // is the dotnet host), so libraries are always looked up beside the program.
            var exeDir = AppContext.BaseDirectory;

            if (string.Equals(name, LIBUSB_NAME, StringComparison.OrdinalIgnoreCase))
            {
                var libFileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "libusb-1.0.0.dll" : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "libusb-1.0.so.0" : "libusb-1.0.0.dylib";
                var path = Path.Combine(exeDir, libFileName);

                // A missing file throws instead of returning zero, so the runtime does not go on
                // to search other paths.
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException($"Could not find {libFileName} in {exeDir}");
                }

                return NativeLibrary.Load(path);
            }
            else if (string.Equals(name, RTMIDI_NAME, StringComparison.OrdinalIgnoreCase))
            {
                var libFileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "rtmidi.dll" : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "librtmidi.so" : "librtmidi.dylib";
                var path = Path.Combine(exeDir, libFileName);

                if (!File.Exists(path))
                {
                    throw new FileNotFoundException($"Could not find {libFileName} in {exeDir}");
                }

                return NativeLibrary.Load(path);
            }

            // Returning zero hands any other library name back to the runtime's default probing.
            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// Empty on purpose: calling it forces the static constructor to run, so it must be called
    /// before the first native call.
    /// </summary>
    public static void EnsureInitialized()
    {
    }
}
