// Part of the Cubase stand-in (see Program.cs): what N.O.D.E's MIDI remote script does inside
// Cubase, on SysEx frames F0 <header> field|field|... F7 (NODE.Core's Sysex headers; text fields are
// ASCII, counts and indexes of devices and tracks are single raw bytes, parameter indexes and values
// are ASCII numbers with an invariant '.').
//   from the program: connect, get parameters, get presets, parameter value (index|value), undo,
//                     redo, next/previous device and track (steps), bypass (0/1), page map
//   to the program:   track info, device info, parameter info (index|name|value|display) then
//                     device info done, process value and display value after each change
using System.Globalization;
using System.Text;
using NODE.Core.Entities.Communication;
using PluginScannerStub;

namespace NODE.Stubs.Cubase;

public class CubaseScript
{
    public const string TrackName = "Audio 01";

    private readonly List<PluginDescription> _plugins;
    private readonly List<float[]> _values;
    private readonly Action<byte[]> _send;
    private int _selected;
    private readonly Stack<Change> _undo = new();
    private readonly Stack<Change> _redo = new();

    private record Change(int Plugin, int Parameter, float Before, float After);

    public CubaseScript(List<PluginDescription> plugins, Action<byte[]> send)
    {
        _plugins = plugins;
        _values = plugins.Select(p => p.Parameters.Select(q => q.NormalizedDefault()).ToArray()).ToList();
        _send = send;
    }

    private PluginDescription Plugin => _plugins[_selected];

    /// <summary>Reports the selected track and plug-in, as the script does on activation and on connect.</summary>
    public void Announce()
    {
        Send($"track info: {TrackName}, track 1 of 1, {_plugins.Count} plug-in(s)",
            Sysex.SYSEX_HEADER_TRACK_INFO, TrackName, (byte)0, (byte)1, (byte)_plugins.Count);
        SendDeviceInfo();
    }

    public void Handle(byte[] message)
    {
        if (message.Length < 3 || message[0] != Sysex.SYSEX_START_BYTE || message[^1] != Sysex.SYSEX_END_BYTE)
        {
            Console.WriteLine($"<- not a SysEx frame, ignored: {Convert.ToHexString(message)}");
            return;
        }
        byte header = message[1];
        byte[] data = message[2..^1];
        string text = Encoding.ASCII.GetString(data);

        switch (header)
        {
            case Sysex.SYSEX_HEADER_CONNECT:
                Console.WriteLine("<- connect");
                Announce();
                break;
            case Sysex.SYSEX_HEADER_GET_PARAMETERS:
                Console.WriteLine("<- get parameters");
                SendParameters();
                break;
            case Sysex.SYSEX_HEADER_GET_PRESETS:
                Console.WriteLine("<- get presets (this script reports no presets)");
                break;
            case Sysex.SYSEX_HEADER_PARAMETER_PROCESS_VALUE:
                string[] fields = text.Split('|');
                int index = int.Parse(fields[0], CultureInfo.InvariantCulture);
                float value = float.Parse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture);
                Console.WriteLine($"<- set parameter {index} to {value.ToString(CultureInfo.InvariantCulture)}");
                SetParameter(index, value);
                break;
            case Sysex.SYSEX_HEADER_UNDO:
                Console.WriteLine("<- undo");
                UndoRedo(_undo, _redo, undo: true);
                break;
            case Sysex.SYSEX_HEADER_REDO:
                Console.WriteLine("<- redo");
                UndoRedo(_redo, _undo, undo: false);
                break;
            case Sysex.SYSEX_HEADER_BYPASS:
                bool on = data.Length > 0 && data[0] != 0;
                Console.WriteLine($"<- bypass {(on ? "on" : "off")}");
                ParameterDescription? bypass = Plugin.Parameters.FirstOrDefault(p => p.Bypass || p.Name.Equals("Bypass", StringComparison.OrdinalIgnoreCase));
                if (bypass == null)
                {
                    Console.WriteLine($"   {Plugin.Name} has no bypass parameter");
                    break;
                }
                SetParameter(bypass.Index, on ? 1f : 0f);
                break;
            case Sysex.SYSEX_HEADER_NEXT_DEVICE:
            case Sysex.SYSEX_HEADER_PREVIOUS_DEVICE:
                int steps = data.Length > 0 ? data[0] : 1;
                bool next = header == Sysex.SYSEX_HEADER_NEXT_DEVICE;
                Console.WriteLine($"<- {(next ? "next" : "previous")} device, {steps} step(s)");
                int selected = Math.Clamp(_selected + (next ? steps : -steps), 0, _plugins.Count - 1);
                if (selected == _selected)
                {
                    Console.WriteLine("   no plug-in there; selection stays");
                    break;
                }
                _selected = selected;
                SendDeviceInfo();
                break;
            case Sysex.SYSEX_HEADER_NEXT_TRACK:
            case Sysex.SYSEX_HEADER_PREVIOUS_TRACK:
                Console.WriteLine($"<- {(header == Sysex.SYSEX_HEADER_NEXT_TRACK ? "next" : "previous")} track, {(data.Length > 0 ? data[0] : 1)} step(s); the project has one track");
                Announce();
                break;
            case Sysex.SYSEX_HEADER_PAGE_MAP:
                Console.WriteLine($"<- page map: {DescribePageMap(data)}");
                break;
            default:
                Console.WriteLine($"<- unknown header 0x{header:X2}: {Convert.ToHexString(data)}");
                break;
        }
    }

    private void SendDeviceInfo()
    {
        Send($"device info: {Plugin.Name} {Plugin.Version} ({Plugin.Vendor}, {Plugin.Format}), plug-in {_selected + 1} of {_plugins.Count}",
            Sysex.SYSEX_HEADER_DEVICE_INFO, Plugin.Name, Plugin.Version, Plugin.Vendor, Plugin.Format, (byte)_selected, (byte)_plugins.Count);
    }

    private void SendParameters()
    {
        foreach (ParameterDescription parameter in Plugin.Parameters)
        {
            float value = _values[_selected][parameter.Index];
            Send(null, Sysex.SYSEX_HEADER_PARAMETER_INFO, Number(parameter.Index), parameter.Name, Number(value), parameter.Display(value));
        }
        Console.WriteLine($"-> parameter info for {Plugin.Parameters.Count} parameter(s)");
        Send("device info done", Sysex.SYSEX_HEADER_DEVICE_INFO_DONE);
    }

    private void SetParameter(int index, float value)
    {
        if (index < 0 || index >= Plugin.Parameters.Count)
        {
            Console.WriteLine($"   {Plugin.Name} has no parameter {index}");
            return;
        }
        value = Math.Clamp(value, 0f, 1f);
        _undo.Push(new Change(_selected, index, _values[_selected][index], value));
        _redo.Clear();
        Apply(_selected, index, value);
    }

    private void UndoRedo(Stack<Change> from, Stack<Change> to, bool undo)
    {
        if (!from.TryPop(out Change? change))
        {
            Console.WriteLine($"   nothing to {(undo ? "undo" : "redo")}");
            return;
        }
        to.Push(change);
        Apply(change.Plugin, change.Parameter, undo ? change.Before : change.After);
    }

    /// <summary>Sets the value and, for the selected plug-in, echoes it as Cubase reports a change: process value, then display value.</summary>
    private void Apply(int plugin, int index, float value)
    {
        _values[plugin][index] = value;
        ParameterDescription parameter = _plugins[plugin].Parameters[index];
        string display = parameter.Display(value);
        if (plugin != _selected)
        {
            Console.WriteLine($"   {_plugins[plugin].Name}: {parameter.Name} = {display} (not the selected plug-in)");
            return;
        }
        Send($"{parameter.Name} ({index}) = {Number(value)} \"{display}\"",
            Sysex.SYSEX_HEADER_PARAMETER_PROCESS_VALUE, Number(index), parameter.Name, Number(value));
        Send(null, Sysex.SYSEX_HEADER_PARAMETER_DISPLAY_VALUE, Number(index), parameter.Name, display);
    }

    /// <summary>F0 27 40 (key name 7C)... 41 (key name 7C)... F7: the knob and button labels of the program's current page.</summary>
    private static string DescribePageMap(byte[] data)
    {
        var knobs = new List<string>();
        var buttons = new List<string>();
        List<string>? section = null;
        int i = 0;
        while (i < data.Length)
        {
            if (data[i] == Sysex.SYSEX_KNOBS_START && section == null) { section = knobs; i++; continue; }
            if (data[i] == Sysex.SYSEX_BUTTONS_START && section != buttons) { section = buttons; i++; continue; }
            int end = Array.IndexOf(data, Sysex.SYSEX_SEPARATOR, i + 1);
            if (end < 0 || section == null) break;
            section.Add($"{data[i]}={Encoding.ASCII.GetString(data, i + 1, end - i - 1)}");
            i = end + 1;
        }
        return $"knobs [{string.Join(", ", knobs)}], buttons [{string.Join(", ", buttons)}]";
    }

    private static string Number(float value) => value.ToString(CultureInfo.InvariantCulture);
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Frames the fields (strings as ASCII, bytes raw) with 0x7C between them, sends the frame and prints what it was.</summary>
    private void Send(string? what, byte header, params object[] fields)
    {
        var frame = new List<byte> { Sysex.SYSEX_START_BYTE, header };
        for (int i = 0; i < fields.Length; i++)
        {
            if (i > 0) frame.Add(Sysex.SYSEX_SEPARATOR);
            if (fields[i] is byte raw) frame.Add(raw);
            else frame.AddRange(Encoding.ASCII.GetBytes(((string)fields[i]).Replace('|', '/')));
        }
        frame.Add(Sysex.SYSEX_END_BYTE);
        _send(frame.ToArray());
        if (what != null)
        {
            Console.WriteLine($"-> {what}");
        }
    }
}

/// <summary>What the script makes of a described parameter.</summary>
public static class ParameterDescriptionExtensions
{
    /// <summary>The default as a normalized value: clamped to 0..1, 0 when missing or not a number.</summary>
    public static float NormalizedDefault(this ParameterDescription p) =>
        float.TryParse(p.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? Math.Clamp(d, 0f, 1f) : 0f;

    /// <summary>The text Cubase shows for a normalized value: the value string of its step, or the number with its unit.</summary>
    public static string Display(this ParameterDescription p, float value)
    {
        if (p.Steps > 1 && p.ValueStrings is { Count: > 0 } strings)
        {
            int step = (int)Math.Round(value * (p.Steps - 1));
            return strings[Math.Clamp(step, 0, strings.Count - 1)];
        }
        string number = value.ToString("0.00", CultureInfo.InvariantCulture);
        return p.Unit != null ? $"{number} {p.Unit}" : number;
    }
}
