using System;
using System.Runtime.InteropServices;

namespace NODE.Infrastructure.DAWCommunication.Protocols;

public static class RtMidiNative
{
    private const string DllName = "rtmidi";
    public enum RtMidiApi
    {
        Unspecified = 0,
        MacOSX_Core = 1,
        Linux_ALSA = 2,
        Unix_JACK = 3,
        Windows_MM = 4,
        Windows_KS = 5,
        Dummy = 6
    }

    /// <summary>
    /// Called on a native thread; keep the delegate instance referenced while the callback is set,
    /// or the collector may free it.
    /// </summary>
    public delegate void RtMidiCallback(double timeStamp, IntPtr message, UIntPtr messageSize, IntPtr userData);

    // Create a new MIDI input
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr rtmidi_in_create_default();

    // Create a new MIDI output
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr rtmidi_out_create_default();

    /// <summary>
    /// portNumber runs from 0 to the port count minus 1; portName is marshalled as an ANSI string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void rtmidi_open_port(nint device, uint portNumber, string portName);

    /// <summary>
    /// Creates a port other applications can connect to, instead of attaching to an existing one.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void rtmidi_open_virtual_port(nint device, string portName);

    // Get the number of ports
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint rtmidi_get_port_count(IntPtr device);

    // Get port name (port number can be from 0 to count - 1)
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr rtmidi_get_port_name(IntPtr device, uint portNumber);

    // Set the callback function for incoming MIDI messages
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtmidi_in_set_callback(IntPtr device, RtMidiCallback callback, IntPtr userData);

    // Ignore certain message types (if necessary)
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtmidi_in_ignore_types(IntPtr device, bool ignoreSysex, bool ignoreTiming, bool ignoreSense);

    // Send a MIDI message
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtmidi_out_send_message(IntPtr device, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] message, nuint length);

    // Free the MIDI input
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtmidi_in_free(IntPtr device);

    // Free the MIDI output
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtmidi_out_free(IntPtr device);

}
