// Part of the stand-in Ableton Live (see Program.cs): reads the same plug-in description file as
// the stand-in plug-in scanner (stubs/PluginScanner, <bundle>.vst3/Contents/Resources/plugin.txt),
// so both stand-ins describe the same plug-in. Only what Live shows of a plug-in is kept here:
// name, vendor, version, format and the parameters with their defaults.
//   one "key: value" a line; blank lines and lines starting with # are skipped
//   parameter: unique id | name | steps (0 = continuous) | default | unit | flags | value strings
using System.Globalization;

namespace AbletonStub;

public class PluginDescription
{
    public const string RelativePath = "Contents/Resources/plugin.txt";
    private static readonly string[] OtherKeys = { "category", "type", "identifier", "color" };

    public string Name { get; private set; } = "";
    public string Vendor { get; private set; } = "";
    public string Version { get; private set; } = "";
    public string Format { get; private set; } = "";
    public List<ParameterDescription> Parameters { get; } = new();

    /// <summary>Reads a description file, or the one inside a bundle folder.</summary>
    public static PluginDescription Read(string path)
    {
        string file = Directory.Exists(path) ? Path.Combine(path, RelativePath) : path;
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
                throw new FormatException($"{file}: line {i + 1} is not 'key: value'");
            }

            string key = line[..colon].Trim().ToLowerInvariant();
            string value = line[(colon + 1)..].Trim();
            switch (key)
            {
                case "name": description.Name = value; break;
                case "vendor": description.Vendor = value; break;
                case "version": description.Version = value; break;
                case "format": description.Format = value; break;
                case "parameter": description.Parameters.Add(ParameterDescription.Parse(value, file, i + 1)); break;
                default:
                    if (!OtherKeys.Contains(key))
                    {
                        throw new FormatException($"{file}: unknown key '{key}' on line {i + 1}");
                    }
                    break;
            }
        }

        if (description.Name.Length == 0 || description.Format.Length == 0)
        {
            throw new FormatException($"{file}: the description needs a name and a format");
        }
        return description;
    }
}

public class ParameterDescription
{
    public string Name { get; init; } = "";
    public int Steps { get; init; }
    public float Default { get; init; }
    public string? Unit { get; init; }
    public bool Bypass { get; init; }
    public List<string> ValueStrings { get; init; } = new();

    public static ParameterDescription Parse(string value, string file, int lineNumber)
    {
        string[] fields = value.Split('|').Select(f => f.Trim()).ToArray();
        string Field(int i) => fields.Length > i ? fields[i] : "";
        if (fields.Length < 3 || Field(1).Length == 0 || !int.TryParse(Field(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int steps) || steps < 0)
        {
            throw new FormatException($"{file}: parameter on line {lineNumber} needs 'unique id | name | steps'");
        }

        float.TryParse(Field(3), NumberStyles.Float, CultureInfo.InvariantCulture, out float defaultValue);
        return new ParameterDescription
        {
            Name = fields[1],
            Steps = steps,
            Default = Math.Clamp(defaultValue, 0f, 1f),
            Unit = Field(4).Length > 0 ? Field(4) : null,
            Bypass = Field(5).Split(',', StringSplitOptions.TrimEntries).Any(f => f.Equals("bypass", StringComparison.OrdinalIgnoreCase)),
            ValueStrings = Field(6).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
        };
    }
}
