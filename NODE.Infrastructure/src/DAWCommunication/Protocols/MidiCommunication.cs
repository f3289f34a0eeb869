/*
 * Carries DAW SysEx traffic over RtMidi through native bindings. The constructor opens an input
 * and an output port, registers a native callback and starts a consumer task. The callback only
 * copies each frame into a concurrent queue. The consumer parses queued frames with
 * MidiSysexHelper and passes non-null results to the handler stored by ListenForMessages.
 * SendMessage builds outgoing frames and writes them through SendSysex, and Dispose cancels the
 * consumer and frees both handles.
 */
using System;
using System.Runtime.InteropServices;
using NODE.Infrastructure.Services;
using NODE.Core.Models.Cubase;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;
using NODE.Infrastructure.DAWCommunication.Protocols;

namespace NODE.Infrastructure.DAWCommunication.Protocols;

public class MidiCommunication : ICommunication<MidiSysexAddress>
{
    private readonly ILoggerService _logger;
    private readonly string _loggerPrefix = "COM:MIDI";
    public bool InitializationFailed { get; private set; } = false;
    public string InitializationError { get; private set; } = "";
    /// <summary>
    /// Native RtMidi handles. They are set to zero after Dispose, and SendSysex checks for that
    /// before writing.
    /// </summary>
    private IntPtr midiIn;
    private IntPtr midiOut;
    /// <summary>
    /// Kept in a field so the delegate passed to native code stays reachable. If the garbage
    /// collector reclaimed it while RtMidi still called its function pointer, the callback would
    /// crash.
    /// </summary>
    private readonly RtMidiNative.RtMidiCallback _callbackDelegate;
    /// <summary>
    /// Passes frames from RtMidi's callback thread to the consumer task without explicit locking.
    /// </summary>
    private ConcurrentQueue<byte[]> sysexQueue = new ConcurrentQueue<byte[]>();
    /// <summary>
    /// Null until ListenForMessages runs. Frames dequeued before then are parsed and discarded by
    /// the null-conditional call in ProcessSysexQueue.
    /// </summary>
    private Func<MidiSysexAddress, object, Task> _handler;
    private int bufferSize = 256;
    private Task processingTask;
    private CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Any setup exception is caught, including a failed port search on other platforms. The object
    /// is still constructed, but InitializationFailed is set and SendMessage becomes a no-op, so
    /// callers must check the flag.
    /// </summary>
    public MidiCommunication(ILoggerService loggerService, int midiDeviceId = 0)
    {
        _logger = loggerService;
        try
        {
            midiIn = RtMidiNative.rtmidi_in_create_default();
            midiOut = RtMidiNative.rtmidi_out_create_default();

            // On macOS the output opens a virtual port with the In name and the input opens one
            // with the Out name. This is the same crossed pairing the search below looks for on
            // other platforms.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Use virtual ports on macOS
                RtMidiNative.rtmidi_open_virtual_port(midiOut, "NODEMIDI-In");
                RtMidiNative.rtmidi_open_virtual_port(midiIn, "NODEMIDI-Out");
            }
            else
            {
                // Find available ports and connect to the right one on Windows and Linux
                var numberOfInputPorts = RtMidiNative.rtmidi_get_port_count(midiIn);
                var numberOfOutputPorts = RtMidiNative.rtmidi_get_port_count(midiOut);

                _logger.Log("Available input devices:", _loggerPrefix);
                for (uint i = 0; i < numberOfInputPorts; i++)
                {
                    IntPtr portNamePtr = RtMidiNative.rtmidi_get_port_name(midiIn, i);
                    string portName = Marshal.PtrToStringAnsi(portNamePtr);
                    _logger.Log($"Input Device: {portName}", _loggerPrefix);
                }
                _logger.Log("Available output devices:", _loggerPrefix);
                for (uint i = 0; i < numberOfOutputPorts; i++)
                {
                    string portName = Marshal.PtrToStringAnsi(RtMidiNative.rtmidi_get_port_name(midiOut, i));
                    _logger.Log($"Output Device: {portName}", _loggerPrefix);
                }

                // Picks the first input port whose name contains the Out name, and stays -1 if
                // none matches. For example, with two input ports where only the second matches,
                // inPort becomes 1.
                int inPort = -1;
                for (int i = 0; i < numberOfInputPorts; i++)
                {
                    string portName = Marshal.PtrToStringAnsi(RtMidiNative.rtmidi_get_port_name(midiIn, (uint)i));
                    if (portName.Contains("NODEMIDI-Out"))
                    {
                        inPort = i;
                        break;
                    }
                }

                int outPort = -1;
                for (int i = 0; i < numberOfOutputPorts; i++)
                {
                    string portName = Marshal.PtrToStringAnsi(RtMidiNative.rtmidi_get_port_name(midiOut, (uint)i));
                    if (portName.Contains("NODEMIDI-In"))
                    {
                        outPort = i;
                        break;
                    }
                }

                // Both ports must exist. Throwing here jumps to the catch, so no callback is
                // registered and no consumer task starts.
                if (inPort == -1 || outPort == -1)
                {
                    throw new Exception("MIDI devices not found");
                }

                RtMidiNative.rtmidi_open_port(midiIn, (uint)inPort, "RtMidiIn");
                RtMidiNative.rtmidi_open_port(midiOut, (uint)outPort, "RtMidiOut");
            }

            _callbackDelegate = MidiInCallback;
            RtMidiNative.rtmidi_in_set_callback(midiIn, _callbackDelegate, IntPtr.Zero);
            // The three flags are RtMidi's SysEx, timing and active-sensing filters. Passing false
            // for SysEx is what lets SysEx frames reach the callback, since RtMidi ignores them by
            // default.
            RtMidiNative.rtmidi_in_ignore_types(midiIn, false, false, false);

            cancellationTokenSource = new CancellationTokenSource();
            // Started last, so the consumer runs only after every earlier step succeeded.
            processingTask = Task.Run(() => ProcessSysexQueue(cancellationTokenSource.Token));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message, _loggerPrefix);
            InitializationFailed = true;
            InitializationError = ex.Message;
        }
    }
    /// <summary>
    /// Cancelling stops the consumer loop at its next check, at most about one sleep interval
    /// later. Zeroing each handle after freeing it makes a second Dispose skip the native frees and
    /// turns SendSysex into a no-op.
    /// </summary>
    public void Dispose()
    {
        cancellationTokenSource?.Cancel();
        if (midiIn != IntPtr.Zero)
        {
            RtMidiNative.rtmidi_in_free(midiIn);
            midiIn = IntPtr.Zero;
        }
        if (midiOut != IntPtr.Zero)
        {
            RtMidiNative.rtmidi_out_free(midiOut);
            midiOut = IntPtr.Zero;
        }
        cancellationTokenSource?.Dispose();
    }

    public MidiSysexAddress addressEnum { get; set; }
    /// <summary>
    /// Runs on RtMidi's thread. The bytes at messagePtr belong to the native side, so they are
    /// copied into a managed array before the call returns. Parsing happens on the consumer task,
    /// not here.
    /// </summary>
    private void MidiInCallback(double timeStamp, IntPtr messagePtr, nuint messageSize, IntPtr userData)
    {
        uint messageSizeUInt = messageSize.ToUInt32();
        byte[] message = new byte[messageSizeUInt];
        Marshal.Copy(messagePtr, message, 0, (int)messageSizeUInt);
        sysexQueue.Enqueue(message);
    }
    /// <summary>
    /// Stores the handler and then awaits an infinite delay, so the returned task never completes.
    /// Messages are delivered on the consumer task, not inside this method, and frames drained
    /// before this call are lost.
    /// </summary>
    public async Task ListenForMessages(Func<MidiSysexAddress, object, Task> handler)
    {
        try
        {
            _handler = handler;

        }
        catch (Exception e)
        {
            _logger.LogError(e.Message, _loggerPrefix);
        }
        await Task.Delay(Timeout.Infinite);
    }
    /// <summary>
    /// Does nothing for a zero output handle, a null array or an empty array. Exceptions from the
    /// send are logged, not rethrown.
    /// </summary>
    public void SendSysex(byte[] message)
    {
        if (midiOut != IntPtr.Zero && message != null && message.Length > 0)
        {
            try
            {
                RtMidiNative.rtmidi_out_send_message(midiOut, message, (nuint)message.Length);
            }
            catch (Exception e)
            {
                _logger.LogError("Error sending SysEx message: " + e.Message, _loggerPrefix);
            }
        }
    }
    /// <summary>
    /// Polls rather than blocks. A dequeued frame is parsed, and if the parser returned an object,
    /// it is passed to the handler. An empty queue costs a 10 ms sleep, which bounds how late a new
    /// frame is noticed.
    /// </summary>
    private void ProcessSysexQueue(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (sysexQueue.TryDequeue(out byte[] sysexMessage))
            {
                try
                {
                    var (address, parsedObject) = MidiSysexHelper.ParseSysex(sysexMessage);
                    // Unknown commands yield null and are dropped. Some malformed frames, though,
                    // come back as address None with a non-null payload and still reach the
                    // handler.
                    if (parsedObject != null)
                    {
                        _handler?.Invoke(address, parsedObject);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Error processing SysEx queue: " + e.Message, _loggerPrefix);
                }
            }
            else
            {
                Thread.Sleep(10); // Sleep briefly when the queue is empty
            }
        }
    }
    /// <summary>
    /// Maps each address to one outgoing frame. Payloads are type-checked with as or is, so a
    /// payload of the wrong type sends nothing and logs nothing; only a null payload is logged.
    /// There are no awaits, so the method completes synchronously.
    /// </summary>
    public async Task SendMessage(MidiSysexAddress address, object? message = null)
    {
        if (InitializationFailed) return;
        switch (address)
        {
            case MidiSysexAddress.Connect:
                SendSysex(MidiSysexHelper.GetConnectSysex());
                break;
            case MidiSysexAddress.ParameterInfo:
                if (message == null)
                {
                    _logger.Log("ParameterInfo message is null", _loggerPrefix);
                    break;
                }
                // Only the simple parameter-info model is accepted, and it builds its own frame
                // through toSysex.
                CubaseParameterInfoSimple cubaseParameterInfoSimple = message as CubaseParameterInfoSimple;
                if (cubaseParameterInfoSimple != null)
                {
                    byte[] sysex = cubaseParameterInfoSimple.toSysex();
                    SendSysex(sysex);
                }
                break;
            case MidiSysexAddress.Undo:
                SendSysex(MidiSysexHelper.GetUndoSysex());
                break;
            case MidiSysexAddress.Redo:
                SendSysex(MidiSysexHelper.GetRedoSysex());
                break;
            case MidiSysexAddress.GetParameters:
                SendSysex(MidiSysexHelper.GetGetParametersSysex());
                break;
            case MidiSysexAddress.NextDevice:
                if (message == null)
                {
                    _logger.Log("NextDevice message is null", _loggerPrefix);
                    break;
                }
                if (message is int nextSteps)
                {
                    // The cast keeps only the low eight bits: 3 sends 3, 300 sends 44 and -1 sends
                    // 255.
                    SendSysex(MidiSysexHelper.GetNextDeviceSysex((byte)nextSteps));
                }
                break;
            case MidiSysexAddress.PreviousDevice:
                if (message == null)
                {
                    _logger.Log("PrevDevice message is null", _loggerPrefix);
                    break;
                }
                if (message is int prevSteps)
                {
                    // Negated so a negative count still counts backwards: -3 sends 3, the same as
                    // 3.
                    if (prevSteps < 0)
                    {
                        prevSteps = -prevSteps;
                    }
                    SendSysex(MidiSysexHelper.GetPreviousDeviceSysex((byte)prevSteps));
                }
                break;
            case MidiSysexAddress.Bypass:
                if (message == null)
                {
                    _logger.Log("Bypass message is null", _loggerPrefix);
                    break;
                }
                if (message is bool bypassValue)
                {
                    SendSysex(MidiSysexHelper.GetBypassSysex(bypassValue));
                }
                break;
            case MidiSysexAddress.NextTrack:
                if (message == null)
                {
                    _logger.Log("NextTrack message is null", _loggerPrefix);
                    break;
                }
                if (message is int nextTrackSteps)
                {
                    SendSysex(MidiSysexHelper.GetNextTrackSysex((byte)nextTrackSteps));
                }
                break;
            case MidiSysexAddress.PreviousTrack:
                if (message == null)
                {
                    _logger.Log("PrevTrack message is null", _loggerPrefix);
                    break;
                }
                if (message is int prevTrackSteps)
                {
                    if (prevTrackSteps < 0)
                    {
                        prevTrackSteps = -prevTrackSteps;
                    }
                    SendSysex(MidiSysexHelper.GetPreviousTrackSysex((byte)prevTrackSteps));
                }
                break;
            case MidiSysexAddress.GetPresets:
                SendSysex(MidiSysexHelper.GetGetPresetsSysex());
                break;
            case MidiSysexAddress.PageMap:
                if (message == null)
                {
                    _logger.Log("PageMap message is null", _loggerPrefix);
                    break;
                }
                CubasePageMap? pageMap = message as CubasePageMap;
                if (pageMap != null)
                {
                    byte[] sysex = pageMap.toSysex();
                    SendSysex(sysex);
                }
                break;
            // Addresses without a case, such as SetPresetIndex or the inbound ones, are only
            // logged.
            default:
                _logger.Log($"Unknown address: {address}", _loggerPrefix);
                break;
        }
    }
}
