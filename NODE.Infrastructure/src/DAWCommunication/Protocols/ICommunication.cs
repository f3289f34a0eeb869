/*
 * Defines the address vocabularies of the two DAW transports: one enum for text OSC messages and
 * one for MIDI SysEx frames. It also defines a transport interface that is generic over that enum.
 * An implementation hands each parsed incoming message to a handler as an address plus a payload
 * object, and turns an address with an optional payload into an outgoing message.
 */
using System;
using System.Threading.Tasks;

namespace NODE.Infrastructure.DAWCommunication.Protocols
{

    /// <summary>
    /// Contains all OSC addresses (both sending and receiving) as an enum.
    /// </summary>
    public enum OSCAddress
    {
        /// <summary>
        /// The OSC parser returns this for unknown addresses and for messages that have no space.
        /// </summary>
        None,
        Device_info,
        Parameter_info,
        Parameter_info_simple,
        Device_info_done,
        Preset_info,
        No_device,
        Track_info,
        Disconnect,
        Undo_redo_state,
        Send_parameters_done,
        Connect,
        Get_parameters,
        Get_presets,
        Undo,
        Redo,
        Next_device,
        Previous_device,
        Next_track,
        Previous_track,
        Set_preset,
        Solo,
        Invalid
    };

    /// <summary>
    /// Contains all MIDI sysEx messages (both sending and receiving) as an enum.
    /// </summary>
    public enum MidiSysexAddress
    {
        /// <summary>
        /// MidiSysexHelper.ParseSysex returns this for frames that fail its framing checks or carry
        /// an unknown command.
        /// </summary>
        None,
        DeviceInfo,
        ParameterProcessValue,
        ParameterDisplayValue,
        ParameterInfo,
        DevicInfoDone,
        NoDeviceSelected,

        Undo,
        Redo,
        Connect,
        Bypass,
        NextDevice,
        PreviousDevice,
        NextTrack,
        PreviousTrack,
        GetParameters,
        GetPresets,
        SetPresetIndex,
        NumberOfParametersFromNODE,
        TrackInfo,
        PageMap,
    };
    public interface ICommunication<T>
    {
        T addressEnum { get; set; }
        Task ListenForMessages(Func<T, object, Task> handler);
        Task SendMessage(T address, object? message = null);
        /// <summary>
        /// Set when a constructor caught an exception; after that, SendMessage returns without
        /// sending in both transports shown.
        /// </summary>
        bool InitializationFailed { get; }
        string InitializationError { get; }
    }
}
