// Stand-in for the Garrotia USB HID device: one link to the program, i.e. one time the device is
// plugged in. It keeps what the device keeps (knob positions and ranges, switches, soft buttons),
// answers the handshake, turns commands into EVENTS frames and prints every frame the program
// sends, decoded with NODE.Core's UsbPkg and Pkg* classes. Frames travel raw on the socket, a
// PackageType byte plus a 32-byte payload, as HidStreamWrapper reads and writes them.
using System.Net.Sockets;
using System.Text;
using NODE.Core.Entities;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;

namespace NODE.Stubs.GarrotiaDevice;

public class DeviceLink
{
    private const int FrameLength = 1 + PackageConstans.PAYLOAD_SIZE;
    private const int ImageChunkSize = 1024;
    private const int Knobs = GarrotiaDeviceInfo.NumberOfKnobs;
    private static readonly byte[] FirmwareVersion = { 1, 0, 0 };
    private static readonly string[] KnobTypeNames = { "continuous", "pan", "discrete", "wrapping" };
    private static readonly string[] ButtonTypeNames = { "-", "toggle", "momentary", "ab toggle" };

    /// <summary>
    /// Background images the device holds, kept while the stand-in runs, like the device's own
    /// storage.
    /// </summary>
    private static readonly HashSet<uint> HeldImages = new();

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly object _lock = new();
    private readonly TaskCompletionSource _handshakeDone = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly ushort[] _knobPositions = new ushort[Knobs];
    // Per knob, as the last TYPE and ENC_CONF frames configured it.
    private readonly ushort[] _knobSteps = new ushort[Knobs];
    private readonly int[] _knobTypes = new int[Knobs];
    private readonly bool[] _fineTuning = new bool[Knobs];
    private int _fineTuningSteps = GarrotiaDeviceInfo.FineTuneNumberOfKnobSteps;
    /// <summary>
    /// EventsStatus bits: switches down (0-15, SW16 at 31) and soft buttons on (16-27).
    /// </summary>
    private uint _status;
    private ushort _mappedKnobs;

    private uint _requestedImage;
    private int _imageChunks;
    private int _imageFrames;
    private Timer? _imageSummaryTimer;

    public DeviceLink(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    /// <summary>
    /// Completes once the device has answered the program's handshake with its firmware version.
    /// </summary>
    public Task HandshakeDone => _handshakeDone.Task;

    /// <summary>
    /// Reads and prints the program's frames until the connection closes.
    /// </summary>
    public async Task RunAsync()
    {
        byte[] frame = new byte[FrameLength];
        try
        {
            while (true)
            {
                await _stream.ReadExactlyAsync(frame);
                lock (_lock)
                {
                    Receive(frame);
                }
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
        {
        }

        lock (_lock)
        {
            PrintImageSummary();
            _imageSummaryTimer?.Dispose();
        }
        _client.Dispose();
    }

    public void Close()
    {
        _client.Close();
    }

    public void TurnKnob(int knob, int detents)
    {
        lock (_lock)
        {
            int range = KnobRange(knob);
            int position = _knobPositions[knob] + detents;
            position = _knobTypes[knob] == 3
                ? ((position % (range + 1)) + range + 1) % (range + 1)
                : Math.Clamp(position, 0, range);
            _knobPositions[knob] = (ushort)position;
            SendEvents(1u << ((int)EventsEvent.EN0 + knob), Navigation.None);
        }
    }

    /// <summary>
    /// Encoders 0-11 are the knobs. 12 (left) and 13 (right) are the navigation encoders: every
    /// detent is a frame with a Navigation code, Left/Right for encoder 12, Up/Down for 13, the
    /// first of each pair for a negative turn.
    /// </summary>
    public void TurnEncoder(int encoder, int detents)
    {
        if (encoder < Knobs)
        {
            TurnKnob(encoder, detents);
            return;
        }

        Navigation navigation = encoder == (int)EventsEvent.EN12 - (int)EventsEvent.EN0
            ? (detents < 0 ? Navigation.Left : Navigation.Right)
            : (detents < 0 ? Navigation.Up : Navigation.Down);
        lock (_lock)
        {
            for (int i = 0; i < Math.Abs(detents); i++)
            {
                SendEvents(1u << ((int)EventsEvent.EN0 + encoder), navigation);
            }
        }
    }

    /// <summary>
    /// Switches 0-15, and 16 for SW16 (bit 31).
    /// </summary>
    public void SetSwitch(int number, bool down)
    {
        int bit = number == 16 ? (int)EventsEvent.SW16 : number;
        lock (_lock)
        {
            _status = down ? _status | (1u << bit) : _status & ~(1u << bit);
            SendEvents(1u << bit, Navigation.None);
        }
    }

    /// <summary>
    /// A touch on the screen: the frame carries every soft button's state. on null toggles it.
    /// </summary>
    public void SetSoftButton(int button, bool? on)
    {
        uint bit = 1u << ((int)EventsStatus.BTN0 + button);
        lock (_lock)
        {
            bool newState = on ?? (_status & bit) == 0;
            _status = newState ? _status | bit : _status & ~bit;
            SendEvents(1u << (int)EventsEvent.TOUCH, Navigation.None);
        }
    }

    public void Touch()
    {
        lock (_lock)
        {
            SendEvents(1u << (int)EventsEvent.TOUCH, Navigation.None);
        }
    }

    /// <summary>
    /// A swipe on the screen: a touch frame with a Navigation code.
    /// </summary>
    public void Swipe(Navigation navigation)
    {
        lock (_lock)
        {
            SendEvents(1u << (int)EventsEvent.TOUCH, navigation);
        }
    }

    public void RequestImage(uint imageId)
    {
        lock (_lock)
        {
            _requestedImage = imageId;
            Send(UsbPkg.Build(PackageType.IMAGE_REQUEST, new PkgImageRequest { State = ImageRequestState.Request, ImgId = imageId }),
                $"IMAGE_REQUEST request image {imageId}");
        }
    }

    public void SendDeviceInfo(string text)
    {
        lock (_lock)
        {
            Send(UsbPkg.Build(PackageType.DEVICE_INFO, Encoding.UTF8.GetBytes(text).Take(PackageConstans.PAYLOAD_SIZE).ToList()),
                $"DEVICE_INFO \"{text}\"");
        }
    }

    /// <summary>
    /// Highest position of the knob, worked out like ParameterMapping.CurrentSteps: the fine
    /// tuning resolution while fine tuning, one less than the step count for 2-96 steps, else 96.
    /// </summary>
    private int KnobRange(int knob)
    {
        if (_fineTuning[knob])
        {
            return _fineTuningSteps;
        }
        ushort steps = _knobSteps[knob];
        return steps < 2 || steps > GarrotiaDeviceInfo.MaxNumberOfKnobSteps ? GarrotiaDeviceInfo.MaxNumberOfKnobSteps : steps - 1;
    }

    /// <summary>
    /// EVENTS payload: uint32 changed bits (EventsEvent), uint32 state bits (EventsStatus, the
    /// Navigation code in bits 28-30), then the twelve knob positions, all little-endian.
    /// </summary>
    private void SendEvents(uint changed, Navigation navigation)
    {
        using var memoryStream = new MemoryStream();
        using var writer = new BinaryWriter(memoryStream);
        writer.Write(changed);
        writer.Write(_status | ((uint)navigation << (int)EventsStatus.SWIPE0));
        foreach (ushort position in _knobPositions)
        {
            writer.Write(position);
        }

        byte[] payload = memoryStream.ToArray();
        Send(UsbPkg.Build(PackageType.EVENTS, payload.ToList()), "EVENTS " + Describe(PkgEvents.FromBytes(payload)));
    }

    private string Describe(PkgEvents events)
    {
        List<string> parts = events.GetKnobsInEvent().Select(k => $"knob {k} at {events.GetKnobValue(k)}/{KnobRange(k)}").ToList();
        parts.AddRange(events.GetSwitchesInEvent().Select(s =>
            $"switch {(s == (int)EventsEvent.SW16 ? 16 : s)} {(events.IsStateToggled(s) ? "down" : "up")}"));
        for (int encoder = (int)EventsEvent.EN12; encoder <= (int)EventsEvent.EN13; encoder++)
        {
            if ((events.EventFlags & (1u << encoder)) != 0)
            {
                parts.Add($"encoder {encoder - (int)EventsEvent.EN0}");
            }
        }
        if (events.GetTouchInEvent())
        {
            List<bool> soft = events.GetSoftButtonStates();
            parts.Add("touch, soft buttons on [" + string.Join(' ', Enumerable.Range(0, soft.Count).Where(i => soft[i])) + "]");
        }
        if (events.GetNavigation() != Navigation.None)
        {
            parts.Add($"navigation {events.GetNavigation()}");
        }
        return string.Join(", ", parts);
    }

    private void Send(UsbPkg package, string description)
    {
        Send(package.ToBytes(PackageConstans.PAYLOAD_SIZE), description);
    }

    private void Send(byte[] frame, string description)
    {
        _stream.Write(frame);
        Console.WriteLine($"-> {description}");
    }

    private void Receive(byte[] frame)
    {
        UsbPkg package = UsbPkg.Parse(frame, PackageConstans.PAYLOAD_SIZE)!;
        byte[] payload = frame[1..];

        switch (package.Header)
        {
            case PackageType.HANDSHAKE:
                ReceiveHandshake((PkgHandshake)package.Payload);
                break;
            case PackageType.PAGE_SETUP:
                // PkgPageSetup's wire layout: KnobState, ReversalTimerTimeoutMs, TrackingReversal,
                // ModifierButtonState.
                var pageSetup = new PkgPageSetup
                {
                    KnobState = BitConverter.ToUInt16(payload, 0),
                    ReversalTimerTimeoutMs = BitConverter.ToUInt16(payload, 2),
                    TrackingReversal = payload[4],
                    ModifierButtonState = payload[5]
                };
                _mappedKnobs = pageSetup.KnobState;
                Print($"PAGE_SETUP knobs [{string.Join(' ', MappedKnobs())}], reversal timeout {pageSetup.ReversalTimerTimeoutMs} ms, tracking reversal {pageSetup.TrackingReversal}, modifiers {pageSetup.ModifierButtonState}");
                break;
            case PackageType.TYPE:
                PkgType type = PkgType.FromBytes(payload);
                for (int knob = 0; knob < Knobs; knob++)
                {
                    _knobTypes[knob] = (int)(type.KnobType >> (knob * 2)) & 3;
                    _knobSteps[knob] = type.ParamterSteps[knob];
                }
                IEnumerable<string> buttons = Enumerable.Range(0, GarrotiaDeviceInfo.NumberOfSoftButtons)
                    .Where(b => ((type.BtnType >> (b * 2)) & 3) != 0)
                    .Select(b => $"{b} {ButtonTypeNames[(type.BtnType >> (b * 2)) & 3]}");
                Print($"TYPE knobs [{string.Join(", ", MappedKnobs().Select(k => $"{k} {KnobTypeNames[_knobTypes[k]]} {_knobSteps[k]} steps"))}], buttons [{string.Join(", ", buttons)}]");
                break;
            case PackageType.ENC_CONF1:
            case PackageType.ENC_CONF2:
                PkgKnobConf knobConf = PkgKnobConf.FromBytes(payload);
                for (int i = 0; i < knobConf.State.Length && knobConf.ResolutionIndex + i < Knobs; i++)
                {
                    _fineTuning[knobConf.ResolutionIndex + i] = knobConf.State[i] == 1;
                }
                if (knobConf.Resolution > 0)
                {
                    _fineTuningSteps = knobConf.Resolution;
                }
                Print($"{package.Header} knobs {knobConf.ResolutionIndex}-{knobConf.ResolutionIndex + knobConf.State.Length - 1} state [{string.Join(' ', knobConf.State)}] (-1 none, 1 fine tuning), granularity {knobConf.Granularity}, resolution {knobConf.Resolution}");
                break;
            case PackageType.IMAGE_REQUEST:
                var imageRequest = (PkgImageRequest)package.Payload;
                Print($"IMAGE_REQUEST {imageRequest.State} image {imageRequest.ImgId}{(HeldImages.Contains(imageRequest.ImgId) ? " (held)" : "")}");
                // A page names its background; the device asks for one it does not hold yet.
                if (imageRequest.ImgId != 0 && !HeldImages.Contains(imageRequest.ImgId) && _requestedImage != imageRequest.ImgId)
                {
                    RequestImage(imageRequest.ImgId);
                }
                break;
            case PackageType.IMAGE_DATA:
                // Other frames may come between the chunks of an image.
                _imageFrames++;
                _imageSummaryTimer ??= new Timer(_ => { lock (_lock) { PrintImageSummary(); } });
                _imageSummaryTimer.Change(300, Timeout.Infinite);
                if (_imageFrames == _imageChunks * ImageChunkSize / PackageConstans.PAYLOAD_SIZE)
                {
                    PrintImageSummary();
                }
                break;
            case PackageType.IMAGE_START:
                PrintImageSummary();
                // PkgImageStart's wire layout: the number of 1 KiB chunks.
                var imageStart = new PkgImageStart { Chunks = payload[0] };
                _imageChunks = imageStart.Chunks;
                _imageFrames = 0;
                Print($"IMAGE_START {imageStart.Chunks} chunks of {ImageChunkSize} bytes");
                break;
            case PackageType.LED_STATE:
                int leds = new LEDStates().values.Length;
                Print($"LED_STATE undo {payload[0]}, redo {payload[1]}, bypass {payload[2]}, info selectors left {(InfoSelector)payload[leds]} right {(InfoSelector)payload[leds + 1]}");
                break;
            case PackageType.TEXT:
                Print($"TEXT \"{Encoding.UTF8.GetString(payload).TrimEnd('\0')}\"");
                break;
            case PackageType.POSI:
                ReceivePosition(payload);
                break;
            default:
                Print($"{package.Header} {Convert.ToHexString(payload)}");
                break;
        }
    }

    private void ReceiveHandshake(PkgHandshake handshake)
    {
        Print($"HANDSHAKE {handshake.State}");
        switch (handshake.State)
        {
            case HandshakeState.INIT:
            case HandshakeState.RESPONSE:
                // The device starts blank on every handshake; the program sends the configuration again.
                Array.Clear(_knobSteps);
                Array.Clear(_knobTypes);
                Array.Clear(_fineTuning);
                if (handshake.State == HandshakeState.INIT)
                {
                    Send(UsbPkg.Build(PackageType.HANDSHAKE, new PkgHandshake { State = HandshakeState.REQUEST }), "HANDSHAKE REQUEST");
                }
                else
                {
                    // PkgHandshake.ToBytes writes the state only; the firmware version follows it.
                    byte[] frame = UsbPkg.Build(PackageType.HANDSHAKE, new PkgHandshake { State = HandshakeState.RESPONSE }).ToBytes(PackageConstans.PAYLOAD_SIZE);
                    FirmwareVersion.CopyTo(frame, 2);
                    Send(frame, $"HANDSHAKE RESPONSE firmware {string.Join('.', FirmwareVersion)}");
                    _handshakeDone.TrySetResult();
                }
                break;
            case HandshakeState.DFU:
                Console.WriteLine("   (boot mode asked for; the stand-in has no firmware to update and carries on)");
                break;
        }
    }

    /// <summary>
    /// PkgPosition's wire layout: int32 control (knobs 0-11, buttons 12-23), float value as a
    /// fraction of the range, then the name in UTF-8. The device moves the control to it.
    /// </summary>
    private void ReceivePosition(byte[] payload)
    {
        var position = new PkgPosition
        {
            ParameterId = BitConverter.ToInt32(payload, 0),
            Value = BitConverter.ToSingle(payload, 4),
            Name = Encoding.UTF8.GetString(payload, 8, payload.Length - 8).TrimEnd('\0'),
            DisplayValue = string.Empty
        };

        string where;
        if (position.ParameterId >= 0 && position.ParameterId < Knobs)
        {
            int range = KnobRange(position.ParameterId);
            _knobPositions[position.ParameterId] = (ushort)Math.Round(Math.Clamp(position.Value, 0f, 1f) * range);
            where = $"knob {position.ParameterId} at {_knobPositions[position.ParameterId]}/{range}";
        }
        else if (position.ParameterId >= Knobs && position.ParameterId < Knobs + GarrotiaDeviceInfo.NumberOfSoftButtons)
        {
            uint bit = 1u << ((int)EventsStatus.BTN0 + position.ParameterId - Knobs);
            _status = position.Value >= 0.5f ? _status | bit : _status & ~bit;
            where = $"soft button {position.ParameterId - Knobs} {(position.Value >= 0.5f ? "on" : "off")}";
        }
        else
        {
            where = $"control {position.ParameterId}";
        }
        Print($"POSI {where} ({position.Value:0.###}) \"{position.Name}\"");
    }

    private IEnumerable<int> MappedKnobs()
    {
        return Enumerable.Range(0, Knobs).Where(k => (_mappedKnobs & (1 << k)) != 0);
    }

    /// <summary>
    /// IMAGE_DATA frames are summed up rather than printed one by one: when all chunks are full,
    /// after a pause, when the next image starts or when the link closes. An image that reaches
    /// into its last chunk is taken as complete, and as the requested image when one was asked for.
    /// </summary>
    private void PrintImageSummary()
    {
        if (_imageFrames == 0)
        {
            return;
        }

        int framesPerChunk = ImageChunkSize / PackageConstans.PAYLOAD_SIZE;
        bool complete = _imageFrames > (_imageChunks - 1) * framesPerChunk && _imageFrames <= _imageChunks * framesPerChunk;
        string image = _requestedImage != 0 ? $"image {_requestedImage}" : "an image not asked for";
        Print($"IMAGE_DATA {_imageFrames} frames ({_imageFrames * PackageConstans.PAYLOAD_SIZE} bytes) for {image}: {(complete ? "complete" : $"incomplete for {_imageChunks} chunks")}");
        if (complete && _requestedImage != 0)
        {
            HeldImages.Add(_requestedImage);
            _requestedImage = 0;
        }
        _imageFrames = 0;
    }

    private static void Print(string text)
    {
        Console.WriteLine($"<- {text}");
    }
}
