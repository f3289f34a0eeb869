// Part of the stand-in plug-in scanner (see Program.cs): the description file a sample bundle
// carries in place of a real plug-in, and the PluginScanData JSON the real scanner sends for it.
// The Ableton and Cubase stand-ins (stubs/Ableton, stubs/Cubase) compile this file too, so all
// three read a plug-in the same way; they read with ReadForDaw.
//
// <bundle>.vst3/Contents/Resources/plugin.txt, one "key: value" a line; blank lines and lines
// starting with # are skipped:
//   name, vendor, version, category, format, identifier   required
//   type                                                    optional ("Instrument|Synth", "Fx", ...)
//   color                                                   optional, #RRGGBB, the screenshot's colour
//   parameter: unique id | name | steps | default | unit | flags | value strings
//     one line per parameter, in the plug-in's order (the order gives Index). unique id, name and
//     steps (0 = continuous) are required; flags is a comma list of automatable, discrete,
//     bypass; value strings are separated by ';'.
//   preset: name | unique id=value, ...                    optional, one line per preset, offered
//     by the DAW stand-ins after the description's defaults; values are normalized 0..1.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PluginScannerStub;

/// <summary>A description file that is missing or can't be read; reported as a failed scan.</summary>
public class DescriptionException(string message) : Exception(message);

public class PluginDescription
{
    public const string RelativePath = "Contents/Resources/plugin.txt";

    public string Name { get; private set; } = "";
    public string Vendor { get; private set; } = "";
    public string Version { get; private set; } = "";
    public string Category { get; private set; } = "";
    public string? Type { get; private set; }
    public string Format { get; private set; } = "";
    public string Identifier { get; private set; } = "";
    /// <summary>0xRRGGBB from the color line, or null.</summary>
    public uint? Color { get; private set; }
    public List<ParameterDescription> Parameters { get; } = new();
    public List<PresetDescription> Presets { get; } = new();

    private static readonly string[] ScannerKeys = { "name", "vendor", "version", "category", "format", "identifier" };

    /// <summary>The description in a bundle, as the scanner reads it: all six keys are required.</summary>
    public static PluginDescription Read(string bundlePath) => Read(Path.Combine(bundlePath, RelativePath), ScannerKeys);

    /// <summary>
    /// For the DAW stand-ins: a bundle or the description file itself, needing only name and format
    /// (a DAW's own device, such as Ableton's Glue Compressor, has no vendor, category or identifier).
    /// </summary>
    public static PluginDescription ReadForDaw(string path) =>
        Read(Directory.Exists(path) ? Path.Combine(path, RelativePath) : path, new[] { "name", "format" });

    private static PluginDescription Read(string file, string[] requiredKeys)
    {
        if (!File.Exists(file))
        {
            throw new DescriptionException($"No plug-in description ({RelativePath}) in bundle");
        }

        PluginDescription description = new PluginDescription();
        string[] lines = File.ReadAllLines(file);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                throw new DescriptionException($"Line {i + 1} of the plug-in description is not 'key: value'");
            }

            string key = line[..colon].Trim().ToLowerInvariant();
            string value = line[(colon + 1)..].Trim();
            switch (key)
            {
                case "name": description.Name = value; break;
                case "vendor": description.Vendor = value; break;
                case "version": description.Version = value; break;
                case "category": description.Category = value; break;
                case "type": description.Type = value; break;
                case "format": description.Format = value; break;
                case "identifier": description.Identifier = value; break;
                case "color": description.Color = ParseColor(value, i + 1); break;
                case "parameter": description.Parameters.Add(ParameterDescription.Parse(value, description.Parameters.Count, i + 1)); break;
                case "preset": description.Presets.Add(PresetDescription.Parse(value, i + 1)); break;
                default: throw new DescriptionException($"Unknown key '{key}' on line {i + 1} of the plug-in description");
            }
        }

        foreach ((string key, string value) in new[] { ("name", description.Name), ("vendor", description.Vendor), ("version", description.Version),
                     ("category", description.Category), ("format", description.Format), ("identifier", description.Identifier) })
        {
            if (requiredKeys.Contains(key) && string.IsNullOrWhiteSpace(value))
            {
                throw new DescriptionException($"The plug-in description has no {key}");
            }
        }

        return description;
    }

    private static uint ParseColor(string value, int lineNumber)
    {
        if (value.Length != 7 || value[0] != '#' || !uint.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
        {
            throw new DescriptionException($"Color on line {lineNumber} is '{value}', not #RRGGBB");
        }
        return rgb;
    }

    /// <summary>The DATA payload: NODE.Core's PluginScanData as JSON (the program reads it with Newtonsoft).</summary>
    public string ToScanDataJson(string pluginPath)
    {
        var scanData = new
        {
            Name,
            Vendor,
            Version,
            Category,
            Type,
            Format,
            Identifier,
            PluginPath = pluginPath,
            Parameters
        };
        return JsonSerializer.Serialize(scanData, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
    }
}

/// <summary>One parameter line; its properties are NODE.Core.Models.Parameter's names.</summary>
public class ParameterDescription
{
    public int Index { get; init; }
    public string UniqueId { get; init; } = "";
    public string Name { get; init; } = "";
    public int Steps { get; init; }
    public string? DefaultValue { get; init; }
    public string? Unit { get; init; }
    public bool Automatable { get; init; }
    public bool Discrete { get; init; }
    public bool Bypass { get; init; }
    public List<string>? ValueStrings { get; init; }

    public static ParameterDescription Parse(string value, int index, int lineNumber)
    {
        string[] fields = value.Split('|').Select(f => f.Trim()).ToArray();
        if (fields.Length < 3 || fields[0].Length == 0 || fields[1].Length == 0)
        {
            throw new DescriptionException($"Parameter on line {lineNumber} needs at least 'unique id | name | steps'");
        }
        if (!int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int steps) || steps < 0)
        {
            throw new DescriptionException($"Parameter on line {lineNumber} has steps '{fields[2]}', not a whole number of 0 or more");
        }

        string Field(int i) => fields.Length > i ? fields[i] : "";
        HashSet<string> flags = Field(5).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => f.ToLowerInvariant()).ToHashSet();
        string? unknownFlag = flags.FirstOrDefault(f => f is not ("automatable" or "discrete" or "bypass"));
        if (unknownFlag != null)
        {
            throw new DescriptionException($"Parameter on line {lineNumber} has unknown flag '{unknownFlag}'");
        }

        List<string> valueStrings = Field(6).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return new ParameterDescription
        {
            Index = index,
            UniqueId = fields[0],
            Name = fields[1],
            Steps = steps,
            DefaultValue = Field(3).Length > 0 ? Field(3) : null,
            Unit = Field(4).Length > 0 ? Field(4) : null,
            Automatable = flags.Contains("automatable"),
            Discrete = flags.Contains("discrete"),
            Bypass = flags.Contains("bypass"),
            ValueStrings = valueStrings.Count > 0 ? valueStrings : null
        };
    }
}

/// <summary>One preset line: its name and the values it gives, by parameter unique id.</summary>
public class PresetDescription
{
    public string Name { get; init; } = "";
    public Dictionary<string, float> Values { get; } = new();

    public static PresetDescription Parse(string value, int lineNumber)
    {
        string[] fields = value.Split('|', 2).Select(f => f.Trim()).ToArray();
        if (fields[0].Length == 0)
        {
            throw new DescriptionException($"Preset on line {lineNumber} has no name");
        }

        PresetDescription preset = new PresetDescription { Name = fields[0] };
        foreach (string setting in (fields.Length > 1 ? fields[1] : "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] pair = setting.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float setTo))
            {
                throw new DescriptionException($"Preset on line {lineNumber} has '{setting}', not 'unique id=value'");
            }
            preset.Values[pair[0]] = setTo;
        }
        return preset;
    }
}
