// Part of the stand-in Ableton Live (see Program.cs): the Live set it pretends to have open.
// Track 1 holds one device per description file given on the command line; track 2 is empty
// (Live then reports no device). Each device lists its parameters as Live does for a plug-in:
// id 0 is Live's own "Device On" switch, ids 1.. are the plug-in's parameters in their order,
// leaving out the plug-in's own bypass parameter (Device On stands in for it). Plug-in values
// are normalized 0..1, as Live gives them.
using System.Globalization;
using PluginScannerStub;

namespace AbletonStub;

public class LiveParameter
{
    public int Id { get; init; }
    /// <summary>The description's unique id; none for Device On.</summary>
    public string? UniqueId { get; init; }
    public string Name { get; init; } = "";
    public float Min { get; init; }
    public float Max { get; init; } = 1f;
    public bool Quantized { get; init; }
    public int Steps { get; init; }
    public string? Unit { get; init; }
    public List<string> ValueStrings { get; init; } = new();
    public float Default { get; init; }
    public float Value { get; private set; }

    /// <summary>Clamps to the range and snaps stepped parameters; returns the value taken.</summary>
    public float Set(float value)
    {
        value = Math.Clamp(value, Min, Max);
        if (Quantized)
        {
            value = MathF.Round(value);
        }
        else if (Steps >= 2)
        {
            value = MathF.Round(value * (Steps - 1)) / (Steps - 1);
        }
        Value = value;
        return Value;
    }

    public string ValueString()
    {
        if (Steps >= 2 || Quantized)
        {
            int step = Quantized ? (int)Value : (int)MathF.Round(Value * (Steps - 1));
            return step < ValueStrings.Count ? ValueStrings[step] : step.ToString(CultureInfo.InvariantCulture);
        }
        string text = Value.ToString("0.00", CultureInfo.InvariantCulture);
        return Unit == null ? text : $"{text} {Unit}";
    }
}

public class LiveDevice
{
    public PluginDescription Plugin { get; }
    public List<LiveParameter> Parameters { get; } = new();
    /// <summary>Live offers the plug-in's presets: the description's defaults, then its preset lines.</summary>
    public List<string> Presets { get; } = new() { "Default" };

    public LiveDevice(PluginDescription plugin)
    {
        Plugin = plugin;
        Parameters.Add(new LiveParameter { Id = 0, Name = "Device On", Quantized = true, Default = 1f, ValueStrings = { "Off", "On" } });
        foreach (ParameterDescription p in plugin.Parameters.Where(p => !p.Bypass))
        {
            Parameters.Add(new LiveParameter { Id = Parameters.Count, UniqueId = p.UniqueId, Name = p.Name, Steps = p.Steps, Unit = p.Unit, ValueStrings = p.ValueStrings ?? new(), Default = p.NormalizedDefault() });
        }
        foreach (LiveParameter parameter in Parameters)
        {
            parameter.Set(parameter.Default);
        }
        Presets.AddRange(plugin.Presets.Select(p => p.Name));
    }

    /// <summary>The value a preset gives a parameter: its preset line's, else the default.</summary>
    public float PresetValue(int preset, LiveParameter parameter) =>
        preset > 0 && parameter.UniqueId != null && Plugin.Presets[preset - 1].Values.TryGetValue(parameter.UniqueId, out float value)
            ? value : parameter.Default;

    /// <summary>Live's name for the plug-in's format: "VST" for VST and VST3, "AU" for Audio Units.</summary>
    public string LiveFormat => Plugin.Format.ToUpperInvariant() switch
    {
        "VST3" or "VST" or "VST2" => "VST",
        "AU" or "AUDIOUNIT" => "AU",
        _ => Plugin.Format
    };
}

public static class ParameterDescriptionExtensions
{
    /// <summary>The default as a normalized value: clamped to 0..1, 0 when missing or not a number.</summary>
    public static float NormalizedDefault(this ParameterDescription p) =>
        float.TryParse(p.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? Math.Clamp(d, 0f, 1f) : 0f;
}

public class LiveTrack
{
    public string Name { get; init; } = "";
    public int Color { get; init; }
    public List<LiveDevice> Devices { get; } = new();
    public int SelectedDevice { get; set; }
    public LiveDevice? Device => Devices.Count == 0 ? null : Devices[SelectedDevice];
}

public class LiveSet
{
    private readonly List<(LiveParameter parameter, float before, float after)> _undo = new();
    private readonly List<(LiveParameter parameter, float before, float after)> _redo = new();

    public List<LiveTrack> Tracks { get; } = new();
    public int SelectedTrack { get; private set; }
    public LiveTrack Track => Tracks[SelectedTrack];
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public LiveSet(IEnumerable<PluginDescription> plugins)
    {
        LiveTrack first = new LiveTrack { Name = "1-Audio", Color = 0xFF3636 };
        first.Devices.AddRange(plugins.Select(p => new LiveDevice(p)));
        Tracks.Add(first);
        Tracks.Add(new LiveTrack { Name = "2-Audio", Color = 0x3C8FFF });
    }

    /// <summary>Moves the track selection by steps, stopping at the first and last track as Live does.</summary>
    public void MoveTrack(int steps) => SelectedTrack = Math.Clamp(SelectedTrack + steps, 0, Tracks.Count - 1);

    public void MoveDevice(int steps)
    {
        if (Track.Devices.Count > 0)
        {
            Track.SelectedDevice = Math.Clamp(Track.SelectedDevice + steps, 0, Track.Devices.Count - 1);
        }
    }

    /// <summary>A change made from outside (the controller); recorded for undo when the value moves.</summary>
    public void Change(LiveParameter parameter, float value)
    {
        float before = parameter.Value;
        if (parameter.Set(value) != before)
        {
            _undo.Add((parameter, before, parameter.Value));
            _redo.Clear();
        }
    }

    public LiveParameter? Undo() => Step(_undo, _redo, undo: true);

    public LiveParameter? Redo() => Step(_redo, _undo, undo: false);

    private static LiveParameter? Step(List<(LiveParameter, float, float)> from, List<(LiveParameter, float, float)> to, bool undo)
    {
        if (from.Count == 0)
        {
            return null;
        }
        var entry = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(entry);
        entry.Item1.Set(undo ? entry.Item2 : entry.Item3);
        return entry.Item1;
    }
}
