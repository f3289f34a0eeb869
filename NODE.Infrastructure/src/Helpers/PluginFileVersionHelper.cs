using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;

namespace NODE.Infrastructure.Helpers
{
    /// <summary>
    /// Reads a plugin's version from its metadata only; the plugin binary is never loaded. Each
    /// method returns null when its source is missing or holds no version.
    /// </summary>
    public static class PluginFileVersionHelper
    {
        /// <summary>
        /// Contents/Info.plist of a bundle (XML form): CFBundleShortVersionString, else
        /// CFBundleVersion.
        /// </summary>
        public static string? TryGetVersionFromInfoPlist(string pluginPath)
        {
            string plistPath = Path.Combine(pluginPath, "Contents", "Info.plist");
            if (!File.Exists(plistPath))
            {
                return null;
            }

            try
            {
                XElement? dict = XDocument.Load(plistPath).Root?.Element("dict");
                if (dict == null)
                {
                    return null;
                }

                // A plist dict alternates <key> elements with their value elements.
                List<XElement> entries = dict.Elements().ToList();
                foreach (string key in new[] { "CFBundleShortVersionString", "CFBundleVersion" })
                {
                    int keyIndex = entries.FindIndex(e => e.Name == "key" && e.Value == key);
                    if (keyIndex >= 0 && keyIndex + 1 < entries.Count && !string.IsNullOrWhiteSpace(entries[keyIndex + 1].Value))
                    {
                        return entries[keyIndex + 1].Value.Trim();
                    }
                }
            }
            catch (Exception)
            {
                // Binary or malformed plists carry no readable version here.
            }
            return null;
        }

        /// <summary>
        /// Contents/Resources/moduleinfo.json of a VST3 bundle (JSON5: comments and trailing
        /// commas allowed): its top-level "Version".
        /// </summary>
        public static string? TryGetVersionFromModuleInfo(string pluginPath)
        {
            string moduleInfoPath = Path.Combine(pluginPath, "Contents", "Resources", "moduleinfo.json");
            if (!File.Exists(moduleInfoPath))
            {
                return null;
            }

            try
            {
                var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(moduleInfoPath), options);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("Version", out JsonElement version)
                    && version.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(version.GetString()))
                {
                    return version.GetString()!.Trim();
                }
            }
            catch (Exception)
            {
                // Unparsable module info carries no version.
            }
            return null;
        }

        /// <summary>
        /// The version resource of a Windows binary (product version, else file version). For a
        /// .vst3 bundle folder the binary in Contents/x86_64-win is read.
        /// </summary>
        public static string? TryGetVersionFromWindowsBinary(string pluginPath)
        {
            string? binaryPath = pluginPath;
            if (Directory.Exists(pluginPath))
            {
                string binaryFolder = Path.Combine(pluginPath, "Contents", "x86_64-win");
                binaryPath = Directory.Exists(binaryFolder) ? Directory.GetFiles(binaryFolder, "*.vst3").FirstOrDefault() : null;
            }
            if (binaryPath == null || !File.Exists(binaryPath))
            {
                return null;
            }

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(binaryPath);
            string? version = !string.IsNullOrWhiteSpace(versionInfo.ProductVersion) ? versionInfo.ProductVersion : versionInfo.FileVersion;
            return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        }
    }
}
