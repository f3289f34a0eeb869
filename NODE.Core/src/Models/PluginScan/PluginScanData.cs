/*
 * Collects what scanning one plugin file reports, keyed by its path, and turns it into a Plugin
 * record. ToPlugin maps the scanned fields and parses the format and type strings through
 * EnumParser. ToFailedPlugin builds a placeholder from the path alone. UpdateFromOther overwrites
 * the scanned fields with another result for the same path.
 */
using NODE.Core.Enums;
using NODE.Core.Helpers;

namespace NODE.Core.Models.PluginScan;

public class PluginScanData
{
    public int Index { get; set; }
    public string? Name { get; set; }
    public string? Vendor { get; set; }
    public string? Version { get; set; }
    public string? Category { get; set; }
    public string? Type { get; set; }
    public string? Format { get; set; }
    public string? Identifier { get; set; }
    public required string PluginPath { get; set; }
    public List<Parameter>? Parameters { get; set; }
    public bool IsBundle { get; set; } = false;
    public string? BundleName { get; set; }
    public ScanStatus Status { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Copies the text fields, path and parameters as they are; Index, IsBundle, Status and
    /// ErrorMessage are not carried over.
    /// </summary>
    public Plugin ToPlugin()
    {
        var pluginFormat = EnumParser.ParseFormatFromString(Format);
        var pluginType = EnumParser.ParseTypeFromString(Type);
        return new Plugin
        {
            Name = Name,
            Vendor = Vendor,
            Version = Version,
            Category = Category,
            Format = pluginFormat,
            Type = pluginType,
            Path = PluginPath,
            Parameters = Parameters,
            BundleName = BundleName,
            Identifier = Identifier
        };
    }

    public Plugin ToFailedPlugin()
    {
        // The name comes from the file name without its extension, and the format from the
        // extension with its dot: "/plugins/Foo.vst3" gives the name "Foo" and passes ".vst3" to
        // the parser.
        var filename = Path.GetFileNameWithoutExtension(PluginPath);
        var pluginFormat = EnumParser.ParseFormatFromString(Path.GetExtension(PluginPath));
        return new Plugin
        {
            Name = filename,
            Vendor = "unknown",
            Version = "unknown",
            Category = "unknown",
            Format = pluginFormat,
            Identifier = "unknown",
            Path = PluginPath,
            Parameters = new List<Parameter>(),
            BundleName = null,
            ScanningFailed = true,
            ScanningErrorMessage = ErrorMessage,
            SyncStatus = SyncStatus.DontSync
        };
    }

    public void UpdateFromOther(PluginScanData other)
    {
        // A result for another path throws ArgumentException, using an ordinal, case-sensitive
        // comparison. Parameters is copied by reference, so both objects then share one list;
        // Index and Status stay unchanged.
        if (PluginPath != other.PluginPath) throw new ArgumentException("PluginPath must be the same");
        Name = other.Name;
        Vendor = other.Vendor;
        Version = other.Version;
        Category = other.Category;
        Type = other.Type;
        Format = other.Format;
        Identifier = other.Identifier;
        Parameters = other.Parameters;
        BundleName = other.BundleName;
        ErrorMessage = other.ErrorMessage;
        IsBundle = other.IsBundle;
    }
}
