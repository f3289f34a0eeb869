// Part of the Cubase stand-in (see Program.cs): the plug-in it pretends to host, read from the same
// description file the plug-in scanner stand-in reads (stubs/PluginScanner/README.md):
// <bundle>.vst3/Contents/Resources/plugin.txt, one "key: value" a line, with
//   parameter: unique id | name | steps (0 = continuous) | default | unit | flags | value strings
// Only what Cubase would tell about the plug-in is kept: name, vendor, version, format and the
// parameters in their order (which is their index). Keys this stand-in does not need are skipped.
using System.Globalization;

namespace NODE.Stubs.Cubase;

public class PluginDescription
{
    public string Name { get; private set; } = "";
    public string Vendor { get; private set; } = "";
    public string Version { get; private set; } = "";
    public string Format { get; private set; } = "VST3";
    public List<ParameterDescription> Parameters { get; } = new();

    /// <summary>Reads a plugin.txt, or the one inside a .vst3 bundle folder.</summary>
    public static PluginDescription Read(string path)
    {
        string file = Directory.Exists(path) ? Path.Combine(path, "Contents", "Resources", "plugin.txt") : path;
        PluginDescription description = new();
        foreach (string rawLine in File.ReadAllLines(file))
        {
            string line = rawLine.Trim();
            int colon = line.IndexOf(':');
            if (line.Length == 0 || line.StartsWith('#') || colon <= 0)
            {
                continue;
            }

            string value = line[(colon + 1)..].Trim();
            switch (line[..colon].Trim().ToLowerInvariant())
            {
                case "name": description.Name = value; break;
                case "vendor": description.Vendor = value; break;
                case "version": description.Version = value; break;
                case "format": description.Format = value; break;
                case "parameter": description.Parameters.Add(ParameterDescription.Parse(value, description.Parameters.Count)); break;
            }
        }

        if (description.Name.Length == 0)
        {
            throw new InvalidDataException($"{file} names no plug-in");
        }
        return description;
    }
}

public class ParameterDescription
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    /// <summary>Number of states of a stepped parameter; 0 for a continuous one.</summary>
    public int Steps { get; init; }
    public float Default { get; init; }
    public string? Unit { get; init; }
    public bool Bypass { get; init; }
    public List<string> ValueStrings { get; init; } = new();

    public static ParameterDescription Parse(string value, int index)
    {
        string[] fields = value.Split('|').Select(f => f.Trim()).ToArray();
        string Field(int i) => fields.Length > i ? fields[i] : "";
        return new ParameterDescription
        {
            Index = index,
            Name = Field(1),
            Steps = int.TryParse(Field(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int steps) ? steps : 0,
            Default = float.TryParse(Field(3), NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? Math.Clamp(d, 0f, 1f) : 0f,
            Unit = Field(4).Length > 0 ? Field(4) : null,
            Bypass = Field(5).Split(',').Any(f => f.Trim().Equals("bypass", StringComparison.OrdinalIgnoreCase)) || Field(1).Equals("Bypass", StringComparison.OrdinalIgnoreCase),
            ValueStrings = Field(6).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
        };
    }

    /// <summary>The text Cubase shows for a normalized value: the value string of its step, or the number with its unit.</summary>
    public string Display(float value)
    {
        if (Steps > 1 && ValueStrings.Count > 0)
        {
            int step = (int)Math.Round(value * (Steps - 1));
            return ValueStrings[Math.Clamp(step, 0, ValueStrings.Count - 1)];
        }
        string number = value.ToString("0.00", CultureInfo.InvariantCulture);
        return Unit != null ? $"{number} {Unit}" : number;
    }
}
