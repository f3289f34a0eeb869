// Stand-in for Ableton Live running the product's remote script (Resources/AbletonScripts/
// __init__.py), i.e. the DAW side of the link that NODE's OSCCommunication and AbletonService
// (NODE.Infrastructure) speak. No Live is needed: the Live set is made up from plug-in
// description files (the format of stubs/PluginScanner's samples, see LiveSet.cs).
//
//   Ableton [<plugin.txt or .vst3 bundle> ...]
//
// Datagrams are plain UTF-8 text "/address {json}" (not binary OSC), with the snake_case keys of
// NODE.Core.Models.Ableton. It listens on 127.0.0.1:7401 and answers to 127.0.0.1:7400, where the
// program listens. Every answer carries a JSON object, "{}" when there is nothing to say, because
// the program drops a datagram that has no space or no '{'. It prints what it receives (<-) and
// what it sends (->).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AbletonStub;
using NODE.Core.Models.Ableton;
using PluginScannerStub;

const int ListenPort = 7401;
IPEndPoint program = new IPEndPoint(IPAddress.Loopback, 7400);

LiveSet live;
try
{
    live = new LiveSet(args.Select(PluginDescription.ReadForDaw).ToList());
}
catch (Exception ex) when (ex is IOException or DescriptionException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(ex.Message);
    Console.Error.WriteLine("usage: Ableton [<plugin.txt or .vst3 bundle> ...]");
    return 1;
}

using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ListenPort));
Console.WriteLine($"Ableton stand-in listening on 127.0.0.1:{ListenPort}, answering to {program}; devices on track 1: "
    + (live.Tracks[0].Devices.Count == 0 ? "none" : string.Join(", ", live.Tracks[0].Devices.Select(d => d.Plugin.Name))));

while (true)
{
    string message;
    try
    {
        UdpReceiveResult result = await udp.ReceiveAsync();
        message = Encoding.UTF8.GetString(result.Buffer);
    }
    catch (SocketException)
    {
        // Windows reports an earlier answer to a closed port on the next receive; nothing to do.
        continue;
    }

    Console.WriteLine("<- " + message);
    int space = message.IndexOf(' ');
    string address = space < 0 ? message : message[..space];
    string payload = space < 0 ? "" : message[(space + 1)..].Trim();
    try
    {
        await Handle(address, payload);
    }
    catch (Exception ex) when (ex is JsonException or FormatException)
    {
        Console.WriteLine($"   can't read '{payload}': {ex.Message}");
    }
}

async Task Handle(string address, string payload)
{
    switch (address)
    {
        case "/connect":
            await SendSelection(withTrack: true);
            await SendUndoRedoState();
            break;
        case "/disconnect":
            break;
        case "/get_parameters":
            if (live.Track.Device is not LiveDevice device)
            {
                await Send("/no_device");
                break;
            }
            foreach (LiveParameter p in device.Parameters)
            {
                await Send("/parameter_info", new AbletonParameterInfo
                {
                    id = p.Id, name = p.Name, min = p.Min, max = p.Max, value = p.Value,
                    value_str = p.ValueString(), enabled = true, quantized = p.Quantized
                });
            }
            await Send("/send_parameters_done");
            break;
        case "/get_presets":
            if (live.Track.Device is LiveDevice withPresets)
            {
                for (int i = 0; i < withPresets.Presets.Count; i++)
                {
                    await Send("/preset_info", new AbletonPresetInfo { id = i, name = withPresets.Presets[i] });
                }
            }
            break;
        case "/set_preset":
            // Preset 0 is the description's defaults; the others set what their preset line gives
            // and the rest back to the defaults.
            int preset = int.Parse(payload, CultureInfo.InvariantCulture);
            if (live.Track.Device is LiveDevice recalled && preset >= 0 && preset < recalled.Presets.Count)
            {
                foreach (LiveParameter p in recalled.Parameters)
                {
                    float before = p.Value;
                    live.Change(p, recalled.PresetValue(preset, p));
                    if (p.Value != before)
                    {
                        await SendValue(p);
                    }
                }
                await SendUndoRedoState();
            }
            else
            {
                Console.WriteLine($"   no preset {preset} on the selected device");
            }
            break;
        case "/undo":
        case "/redo":
            LiveParameter? undone = address == "/undo" ? live.Undo() : live.Redo();
            if (undone != null && live.Track.Device?.Parameters.Contains(undone) == true)
            {
                await SendValue(undone);
            }
            await SendUndoRedoState();
            break;
        case "/next_device":
        case "/prev_device":
            // The program sends the number of steps, negative for prev_device.
            live.MoveDevice(Steps(address, payload));
            await SendSelection(withTrack: false);
            break;
        case "/next_track":
        case "/prev_track":
            live.MoveTrack(Steps(address, payload));
            await SendSelection(withTrack: true);
            break;
        case "/parameter_info_simple":
            AbletonParameterInfoSimple change = JsonSerializer.Deserialize<AbletonParameterInfoSimple>(payload)
                ?? throw new FormatException("no parameter");
            LiveParameter? parameter = live.Track.Device?.Parameters.FirstOrDefault(p => p.Id == change.id);
            if (parameter == null)
            {
                Console.WriteLine($"   no parameter {change.id} on the selected device");
                break;
            }
            live.Change(parameter, change.value);
            await SendValue(parameter);
            await SendUndoRedoState();
            break;
        default:
            Console.WriteLine("   not a remote script message; ignored");
            break;
    }
}

static int Steps(string address, string payload)
{
    int steps = Math.Abs(int.Parse(payload, CultureInfo.InvariantCulture));
    return address.StartsWith("/prev") ? -steps : steps;
}

async Task SendSelection(bool withTrack)
{
    LiveTrack track = live.Track;
    if (withTrack)
    {
        await Send("/track_info", new AbletonTrackInfo { name = track.Name, index = live.SelectedTrack, n_tracks = live.Tracks.Count, color = track.Color });
    }
    if (track.Device is not LiveDevice device)
    {
        await Send("/no_device");
        return;
    }
    await Send("/device_info", new AbletonDeviceInfo
    {
        class_name = device.Plugin.Name,
        version = device.Plugin.Version,
        format = device.LiveFormat,
        num_parameters = device.Parameters.Count,
        device_id = track.SelectedDevice,
        n_devices = track.Devices.Count
    });
}

Task SendValue(LiveParameter p) => Send("/parameter_info_simple",
    new AbletonParameterInfoSimple { id = p.Id, name = p.Name, value = p.Value, value_str = p.ValueString(), enabled = true });

Task SendUndoRedoState() => Send("/undo_redo_state", new AbletonUndoRedoState { can_undo = live.CanUndo, can_redo = live.CanRedo });

async Task Send(string address, object? payload = null)
{
    string message = address + " " + (payload == null ? "{}" : JsonSerializer.Serialize(payload, payload.GetType()));
    Console.WriteLine("-> " + message);
    byte[] bytes = Encoding.UTF8.GetBytes(message);
    await udp.SendAsync(bytes, bytes.Length, program);
}
