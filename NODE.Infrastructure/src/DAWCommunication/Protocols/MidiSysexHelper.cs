/*
 * Encodes and decodes the SysEx frames exchanged with the DAW. ParseSysex checks the start and end
 * bytes, strips them and dispatches on the first data byte to a per-command parser. Each parser
 * drops that byte and reads the rest as separator-delimited ASCII fields or single raw bytes. The
 * builders return complete frames: start byte, command byte, an optional single data byte and end
 * byte. Malformed frames give address None, or the command's own address with a null payload,
 * depending on the parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NODE.Core.Models.Cubase;
using System.Globalization;
using System.Text;
using NODE.Infrastructure.Services;
using NODE.Infrastructure.DAWCommunication.Protocols;
using NODE.Core.Entities.Communication;

namespace NODE.Infrastructure.DAWCommunication.Protocols;

public static class MidiSysexHelper
{
    public static (MidiSysexAddress address, object? parsedObject) ParseSysex(byte[] sysexMessage)
    {
        // Three bytes is the smallest frame with a command: start, command and end. This check
        // also ensures dataMessage has at least one byte for dataMessage[0].
        if (sysexMessage.Length < 3 || sysexMessage[0] != Sysex.SYSEX_START_BYTE || sysexMessage[sysexMessage.Length - 1] != Sysex.SYSEX_END_BYTE)
        {
            return (MidiSysexAddress.None, null);
        }

        // For example, a four-byte frame [start, command, x, end] leaves dataMessage as [command,
        // x].
        byte[] dataMessage = new byte[sysexMessage.Length - 2];
        Array.Copy(sysexMessage, 1, dataMessage, 0, sysexMessage.Length - 2);

        byte command = dataMessage[0];
        switch (command)
        {
            case Sysex.SYSEX_HEADER_DEVICE_INFO:
                return ParseDeviceInfo(dataMessage);
            case Sysex.SYSEX_HEADER_PARAMETER_PROCESS_VALUE:
                return ParseParameterProcessValue(dataMessage);
            case Sysex.SYSEX_HEADER_PARAMETER_DISPLAY_VALUE:
                return ParseParameterDisplayValue(dataMessage);
            case Sysex.SYSEX_HEADER_PARAMETER_INFO:
                return ParseParameterInfo(dataMessage);
            case Sysex.SYSEX_HEADER_DEVICE_INFO_DONE:
                // An empty string rather than null, so the consumer, which drops null payloads,
                // still forwards these payload-free notices.
                return (MidiSysexAddress.DevicInfoDone, "");
            case Sysex.SYSEX_HEADER_NO_DEVICE_SELECTED:
                return (MidiSysexAddress.NoDeviceSelected, "");
            case Sysex.SYSEX_HEADER_TRACK_INFO:
                return ParseTrackInfo(dataMessage);
            // Null here makes MidiCommunication drop the frame without calling the handler.
            default:
                return (MidiSysexAddress.None, null);
        }
    }
    private static (MidiSysexAddress, object) ParseDeviceInfo(byte[] message)
    {
        message = message.Skip(1).ToArray(); // Remove the first byte
        List<byte[]> parts = SplitByteArray(message, Sysex.SYSEX_SEPARATOR);

        // Expects name, version, vendor, format, index and device count in that order. The last
        // two are read as the first byte of their field, so an empty field throws
        // IndexOutOfRangeException. A separator byte inside a text field changes the count and
        // fails this check.
        if (parts.Count != 6)
        {
            // Returns the stripped bytes with address None; unlike a null payload, this still
            // reaches the handler.
            return (MidiSysexAddress.None, message); // Invalid message format
        }
        CubaseDeviceInfo result = new CubaseDeviceInfo
        {
            Name = Encoding.ASCII.GetString(parts[0]),
            Version = Encoding.ASCII.GetString(parts[1]),
            Vendor = Encoding.ASCII.GetString(parts[2]),
            Format = Encoding.ASCII.GetString(parts[3]),
            Index = parts[4][0],
            NumberOfDevicesOnCurrentTrack = parts[5][0]
        };
        return (MidiSysexAddress.DeviceInfo, result);
    }
    private static (MidiSysexAddress, object) ParseTrackInfo(byte[] message)
    {
        message = message.Skip(1).ToArray(); // Remove the first byte

        // The last three fields are single raw bytes, read by their place from the end: a raw
        // 124 would be taken for a separator by SplitByteArray.
        if (message.Length < 6 || message[^6] != Sysex.SYSEX_SEPARATOR || message[^4] != Sysex.SYSEX_SEPARATOR || message[^2] != Sysex.SYSEX_SEPARATOR)
        {
            return (MidiSysexAddress.None, message); // Invalid message format
        }
        // Example: after the command byte, "Bass", separator, 2, separator, 10, separator, 3 is
        // ten bytes. message[^6] is index 4, so the name is the first four bytes and the three
        // counts are 2, 10 and 3.
        string name = Encoding.ASCII.GetString(message, 0, message.Length - 6);
        byte trackIndex = message[^5];
        byte numberOfTracks = message[^3];
        byte numberOfPluginsOnTrack = message[^1];

        CubaseTrackInfo result = new CubaseTrackInfo
        {
            Name = name,
            Index = trackIndex,
            NumberOfTracks = numberOfTracks,
            NumberOfPluginsOnTrack = numberOfPluginsOnTrack
        };
        return (MidiSysexAddress.TrackInfo, result);
    }
    private static (MidiSysexAddress, object) ParseParameterProcessValue(byte[] message)
    {
        message = message.Skip(1).ToArray(); // Remove the first byte
        List<byte[]> parts = SplitByteArray(message, Sysex.SYSEX_SEPARATOR);
        if (parts.Count != 3)
        {
            // A wrong field count gives address None with a hyphenated hex dump of the bytes, in
            // the form "0A-FF".
            return (MidiSysexAddress.None, BitConverter.ToString(message));
        }
        int index = int.Parse(Encoding.ASCII.GetString(parts[0]));
        string name = Encoding.ASCII.GetString(parts[1]);
        // Parsed with the invariant culture, so "0.5" reads the same whatever the machine's
        // locale.
        float processValue = float.Parse(Encoding.ASCII.GetString(parts[2]), CultureInfo.InvariantCulture);

        CubaseParameterInfo result = new CubaseParameterInfo
        {
            Index = index,
            ParameterName = name,
            ParameterProcessValue = processValue
        };
        return (MidiSysexAddress.ParameterProcessValue, result);
    }
    private static (MidiSysexAddress, object) ParseParameterDisplayValue(byte[] message)
    {
        message = message.Skip(1).ToArray(); // Remove the first byte
        List<byte[]> parts = SplitByteArray(message, Sysex.SYSEX_SEPARATOR);
        if (parts.Count != 3)
        {
            // Unlike the other parsers, a wrong field count keeps the address but returns null, so
            // the consumer drops the frame.
            return (MidiSysexAddress.ParameterDisplayValue, null);
        }
        int index = int.Parse(Encoding.ASCII.GetString(parts[0]));
        string name = Encoding.ASCII.GetString(parts[1]);
        CubaseParameterInfo result = new CubaseParameterInfo
        {
            Index = index,
            ParameterName = name,
            ParameterDisplayValue = Encoding.ASCII.GetString(parts[2]),
        };
        return (MidiSysexAddress.ParameterDisplayValue, result);
    }
    private static (MidiSysexAddress, object) ParseParameterInfo(byte[] message)
    {
        message = message.Skip(1).ToArray(); // Remove the first byte

        List<byte[]> parts = SplitByteArray(message, Sysex.SYSEX_SEPARATOR);
        // Four fields in the order index, name, process value, display value. Display text
        // containing the separator byte adds a part and fails this check.
        if (parts.Count != 4)
        {
            return (MidiSysexAddress.None, BitConverter.ToString(message));
        }
        int index = int.Parse(Encoding.ASCII.GetString(parts[0]));
        string name = Encoding.ASCII.GetString(parts[1]);
        float processValue = float.Parse(Encoding.ASCII.GetString(parts[2]), CultureInfo.InvariantCulture);
        string displayValue = Encoding.ASCII.GetString(parts[3]);

        CubaseParameterInfo result = new CubaseParameterInfo
        {
            Index = index,
            ParameterName = name,
            ParameterProcessValue = processValue,
            ParameterDisplayValue = displayValue,
        };
        return (MidiSysexAddress.ParameterInfo, result);
    }
    public static byte[] GetNextDeviceSysex(byte steps)
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_NEXT_DEVICE, steps, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetPreviousDeviceSysex(byte steps)
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_PREVIOUS_DEVICE, steps, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetUndoSysex()
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_UNDO, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetRedoSysex()
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_REDO, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetConnectSysex()
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_CONNECT, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetBypassSysex(bool bypassOn)
    {
        byte[] sysex = new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_BYPASS, 0x00, Sysex.SYSEX_END_BYTE };
        // The data byte is 1 for on and 0 for off, overwriting the 0x00 placeholder.
        sysex[2] = bypassOn ? (byte)0x01 : (byte)0x00;
        return sysex;
    }
    public static byte[] GetGetParametersSysex()
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_GET_PARAMETERS, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetNextTrackSysex(byte steps)
    {
        // Same layout as the device-step frames; MidiCommunication has already cast the count to a
        // byte.
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_NEXT_TRACK, steps, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetPreviousTrackSysex(byte steps)
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_PREVIOUS_TRACK, steps, Sysex.SYSEX_END_BYTE };
    }
    public static byte[] GetGetPresetsSysex()
    {
        return new byte[] { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_GET_PRESETS, Sysex.SYSEX_END_BYTE };
    }
    /// <summary>
    /// Consecutive separators produce empty parts, and so does a separator at the very end, which
    /// is how an empty last field arrives. For example, "a||b" gives three parts and "a|" gives two.
    /// </summary>
    private static List<byte[]> SplitByteArray(byte[] source, byte separator)
    {
        List<byte[]> parts = new List<byte[]>();
        int startIndex = 0;

        for (int i = 0; i < source.Length; i++)
        {
            if (source[i] == separator)
            {
                // Zero-length when the separator directly follows the previous one or opens the
                // array.
                byte[] part = new byte[i - startIndex];
                Array.Copy(source, startIndex, part, 0, part.Length);
                parts.Add(part);
                startIndex = i + 1;
            }
        }

        if (startIndex <= source.Length)
        {
            byte[] lastPart = new byte[source.Length - startIndex];
            Array.Copy(source, startIndex, lastPart, 0, lastPart.Length);
            parts.Add(lastPart);
        }

        return parts;
    }
}
