/*
 * Exchanges text messages with the DAW over UDP on the local machine, receiving on port 7400 and
 * sending to port 7401. Each datagram is an address, a space and an optional JSON body.
 * ListenForMessages decodes it as UTF-8, and ParseMessage maps the address to an OSCAddress and
 * deserializes the body through DataReceiver. The handler gets every result whose payload is not
 * null. SendMessage does the reverse through AddressToString, and Dispose stops the loop and
 * closes both sockets.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Text.Json;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;
using NODE.Infrastructure.Services;
using NODE.Core.Models.Ableton;
using NODE.Infrastructure.DAWCommunication.Ableton;
using NODE.Infrastructure.DAWCommunication.Protocols;

namespace NODE.Infrastructure.DAWCommunication.Protocols;

public class OSCCommunication : ICommunication<OSCAddress>, IDisposable
{
    private readonly ILoggerService _logger;
    private readonly string _logPrefix = "COM:OSC";

    private readonly UdpClient udpReceivingClient; // Receiving from DAW
    private readonly UdpClient udpSendingClient; // Sending to DAW
    public bool InitializationFailed { get; private set; } = false;
    public string InitializationError { get; private set; } = "";
    /// <summary>
    /// Cleared only by Dispose. The loop tests it between receives, not during one.
    /// </summary>
    private bool _listening;

    public OSCAddress addressEnum { get; set; }

    public OSCCommunication(ILoggerService loggerService)
    {
        _logger = loggerService;
        try
        {
            udpReceivingClient = new UdpClient(7400);
            // Connecting the sending client fixes its destination, which is why SendMessage can
            // call SendAsync without an endpoint.
            udpSendingClient = new UdpClient("127.0.0.1", 7401);
            _listening = true;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to initialize OSC communication: " + ex.Message, _logPrefix);
            InitializationFailed = true;
            InitializationError = ex.Message;
        }
    }

    /// <summary>
    /// Runs until Dispose. Any failure in receiving, decoding or deserializing is logged with the
    /// raw text, and the loop continues with the next datagram. Empty-string payloads are passed
    /// on, so the handler sees None for unknown addresses.
    /// </summary>
    public async Task ListenForMessages(Func<OSCAddress, object, Task> handler)
    {
        _logger.Log("Listening for OSC messages on port 7400...", _logPrefix);

        while (_listening)
        {
            string message = ""; // Declared here so it can be logged on failure
            try
            {
                var result = await udpReceivingClient.ReceiveAsync();
                message = Encoding.UTF8.GetString(result.Buffer);

                var (oscAddress, ParsedObject) = ParseMessage(message);
                if (ParsedObject != null)
                {
                    await handler(oscAddress, ParsedObject);
                }
            }
            catch (Exception ex)
            {
              
                    _logger.LogError($"Failed to receive or parse OSC message: {ex.Message} with content: {message}", _logPrefix);
                
            }
        }
    }

    /// <summary>
    /// Example: "/track_info {...}" splits at the first space into the address "/track_info", and
    /// the text from the first '{' onward is the JSON. A message with no space at all, such as a
    /// bare "/no_device", yields None rather than its address.
    /// </summary>
    static public (OSCAddress, object) ParseMessage(string message)
    {
        // Use IndexOf to find the first occurrence of ' ' or '{'
        int addressEnd = message.IndexOf(' ');
        int jsonStart = message.IndexOf('{');

        if (addressEnd == -1)
        {
            return (OSCAddress.None, "");
        }
        var address = message.Substring(0, addressEnd);
        // If there is no '{', the JSON string is empty, as payload-free messages need none.
        var jsonString = jsonStart == -1 ? "" : message.Substring(jsonStart);
        // Remove any leading or trailing whitespace or null characters from the JSON string
        jsonString = jsonString.Trim('\0', ' ', '\t', '\n', '\r');

        switch (address)
        {
            case "/device_info":
                // Empty JSON text makes System.Text.Json throw JsonException, which
                // ListenForMessages catches and logs. A JSON null gives a null payload, which it
                // skips.
                AbletonDeviceInfo deviceInfo = DataReceiver.DeserializeDeviceInfo(jsonString);
                return (OSCAddress.Device_info, deviceInfo);
            case "/parameter_info":
                AbletonParameterInfo result = DataReceiver.DeserializeParameterInfo(jsonString);
                return (OSCAddress.Parameter_info, result);
            case "/parameter_info_simple":
                AbletonParameterInfoSimple parameterInfoSimple = DataReceiver.DeserializeParameterInfoSimple(jsonString);
                return (OSCAddress.Parameter_info_simple, parameterInfoSimple);
            case "/device_info_done":
                // Payload-free replies use an empty string so they pass the null check in
                // ListenForMessages.
                return (OSCAddress.Device_info_done, "");
            case "/send_parameters_done":
                return (OSCAddress.Send_parameters_done, "");
            case "/preset_info":
                AbletonPresetInfo presetInfo = DataReceiver.DeserializePresetInfo(jsonString);
                return (OSCAddress.Preset_info, presetInfo);
            case "/no_device":
                return (OSCAddress.No_device, "");
            case "/track_info":
                AbletonTrackInfo trackInfo = DataReceiver.DeserializeTrackInfo(jsonString);
                return (OSCAddress.Track_info, trackInfo);
            case "/disconnect":
                return (OSCAddress.Disconnect, "");
            case "/undo_redo_state":
                AbletonUndoRedoState undoRedoState = DataReceiver.DeserializeUndoRedoState(jsonString);
                return (OSCAddress.Undo_redo_state, undoRedoState);
            default:
                return (OSCAddress.None, "");
        }
    }

    /// <summary>
    /// String and int payloads are appended as plain text after a space; for example, Next_device
    /// with 2 gives "/next_device 2". Anything else, a bool included, is serialized with
    /// Newtonsoft.Json. Incoming bodies are read with System.Text.Json, so attributes written for
    /// one library don't affect the other.
    /// </summary>
    public async Task SendMessage(OSCAddress oscAddress, object? data = null)
    {
        if (InitializationFailed ) return;
        string message = AddressToString(oscAddress);
        if (data != null)
        {
            if( data.GetType() == typeof(string) )
                message += " " + data?.ToString();
            else if (data.GetType() == typeof(int))
            {
                message += " " + data.ToString();
            }
            else
            {
                // Serialize the given data object to a JSON string
                var jsonData = JsonConvert.SerializeObject(data);
                message += " " + jsonData;
            }
          
        }
        var bytes = System.Text.Encoding.UTF8.GetBytes(message);
        try
        {
            _logger.LogDebug("Sending OSC message: " + message, _logPrefix);
            await udpSendingClient.SendAsync(bytes, bytes.Length);
        }
        catch (Exception ex)
        {

            // A refused connection on Connect is logged only at debug level, and any other send
            // failure is logged as an error. Neither is rethrown.
            if (oscAddress == OSCAddress.Connect && ex is SocketException socketEx && socketEx.SocketErrorCode == SocketError.ConnectionRefused)
            {
                _logger.LogDebug("Connection refused, likely because DAW OSC listener is not running.", _logPrefix);
            }
            else
            {
                _logger.LogError("Failed to send OSC message: " + ex.Message, _logPrefix);
            }
        }
    }

    /// <summary>
    /// Ends the receive loop and frees both UDP ports.
    /// </summary>
    public void Dispose()
    {
        // Cleared before the sockets close, so when the pending ReceiveAsync fails on the disposed
        // client, the loop logs once and exits.
        _listening = false;
        udpReceivingClient?.Dispose();
        udpSendingClient?.Dispose();
    }

    /// <summary>
    /// Any address without an arm, such as Solo, None or Invalid, becomes "/none". Connect is the
    /// only one whose string carries an empty JSON body.
    /// </summary>
    public string AddressToString(OSCAddress address)
    {
        return address switch
        {
            OSCAddress.Device_info => "/device_info",
            OSCAddress.Parameter_info => "/parameter_info",
            OSCAddress.Parameter_info_simple => "/parameter_info_simple",
            OSCAddress.Device_info_done => "/device_info_done",
            OSCAddress.Preset_info => "/preset_info",
            OSCAddress.No_device => "/no_device",
            OSCAddress.Track_info => "/track_info",
            OSCAddress.Disconnect => "/disconnect",
            OSCAddress.Undo_redo_state => "/undo_redo_state",
            OSCAddress.Send_parameters_done => "/send_parameters_done",
            OSCAddress.Connect => "/connect {}",
            OSCAddress.Get_parameters => "/get_parameters",
            OSCAddress.Get_presets => "/get_presets",
            OSCAddress.Undo => "/undo",
            OSCAddress.Redo => "/redo",
            OSCAddress.Next_device => "/next_device",
            OSCAddress.Previous_device => "/prev_device",
            OSCAddress.Next_track => "/next_track",
            OSCAddress.Previous_track => "/prev_track",
            OSCAddress.Set_preset => "/set_preset",
            _ => "/none"
        };
    }
}
