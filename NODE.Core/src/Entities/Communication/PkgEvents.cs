using System.Collections.Generic;
using System.IO;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// Device event packet. The frame the device sends is 4 + 4 + 12 * 2 = 32 bytes, like PkgType:
    /// a uint32 with one bit per input that changed (bit positions are EventsEvent values), a
    /// uint32 with the inputs' states (bit positions are EventsStatus values; bits 28 to 30 hold a
    /// Navigation code), then one ushort position per knob. Event, EnumStatus, Value and
    /// FloatValue are the short form: event byte, status byte, value byte, and an optional 4-byte
    /// float.
    /// </summary>
    public class PkgEvents : IPackage
    {
        public EventsEvent Event { get; set; }
        public byte EnumStatus { get; set; }
        public byte Value { get; set; }
        public float? FloatValue { get; set; }

        /// <summary>
        /// Bit n set: the input with EventsEvent value n changed in this frame.
        /// </summary>
        public uint EventFlags { get; set; }

        /// <summary>
        /// Bit n set: the input with EventsStatus value n is on (pressed or toggled on).
        /// </summary>
        public uint StatusFlags { get; set; }

        /// <summary>
        /// Position of each knob in steps, indexed by knob (device index 0 to 11).
        /// </summary>
        public ushort[] KnobValues { get; set; } = new ushort[GarrotiaDeviceInfo.NumberOfKnobs];

        /// <summary>
        /// Full constructor for all event types
        /// </summary>
        public PkgEvents(byte enumEvent, byte enumStatus, byte value, float? floatValue = 0)
        {
            this.Event = (EventsEvent)enumEvent;
            this.EnumStatus = enumStatus;
            this.Value = value;
            this.FloatValue = floatValue;
        }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);
            
            // Event is cast to a byte, so values must stay within 0 to 255.
            writer.Write((byte)Event);
            
            writer.Write(EnumStatus);
            writer.Write(Value);

            // Adds 4 bytes, giving a packet of 7 bytes instead of 3.
            if (FloatValue != null)
            {
                writer.Write((float)FloatValue);
            }

            return memoryStream.ToArray();
        }
        
        /// <summary>
        /// From binary representation
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException"></exception>
        public static PkgEvents FromBytes(byte[] bytes)
        {
            // A 3-byte input is accepted and gives a float of 0.
            if (bytes.Length < 3)
            {
                throw new System.ArgumentException("Byte array must be at least 3 bytes long.");
            }

            using var memoryStream = new MemoryStream(bytes);
            using var reader = new BinaryReader(memoryStream);
            
            var eventValue = reader.ReadByte();
            var status = reader.ReadByte();
            var value = reader.ReadByte();
            float floatValue = 0;
            
            // A padded 32-byte payload always has more bytes, so the float is always read from
            // bytes 3 to 6. If 1 to 3 bytes remain, ReadSingle throws EndOfStreamException.
            if (memoryStream.Position < memoryStream.Length)
            {
                floatValue = reader.ReadSingle();
            }

            // The float is never null here.
            var pkgEvents = new PkgEvents(eventValue, status, value, floatValue);

            // A full frame is read again from the start as flags and knob positions.
            if (bytes.Length >= 8 + 2 * GarrotiaDeviceInfo.NumberOfKnobs)
            {
                memoryStream.Position = 0;
                pkgEvents.EventFlags = reader.ReadUInt32();
                pkgEvents.StatusFlags = reader.ReadUInt32();
                for (var i = 0; i < pkgEvents.KnobValues.Length; i++)
                {
                    pkgEvents.KnobValues[i] = reader.ReadUInt16();
                }
            }

            return pkgEvents;
        }

        /// <summary>
        /// Device indexes (0 to 11) of the knobs turned in this frame.
        /// </summary>
        public IEnumerable<int> GetKnobsInEvent()
        {
            var knobs = new List<int>();
            for (var knob = 0; knob < GarrotiaDeviceInfo.NumberOfKnobs; knob++)
            {
                if (IsEventSet((int)EventsEvent.EN0 + knob))
                {
                    knobs.Add(knob);
                }
            }
            return knobs;
        }

        public ushort GetKnobValue(int knob)
        {
            return KnobValues[knob];
        }

        /// <summary>
        /// EventsEvent values of the switches pressed or released in this frame (0 to 15 and SW16
        /// = 31).
        /// </summary>
        public List<int> GetSwitchesInEvent()
        {
            var switches = new List<int>();
            for (var sw = (int)EventsEvent.SW0; sw <= (int)EventsEvent.SW15; sw++)
            {
                if (IsEventSet(sw))
                {
                    switches.Add(sw);
                }
            }
            if (IsEventSet((int)EventsEvent.SW16))
            {
                switches.Add((int)EventsEvent.SW16);
            }
            return switches;
        }

        /// <summary>
        /// Whether the input with this EventsStatus bit (a switch number) is currently down.
        /// </summary>
        public bool IsStateToggled(int input)
        {
            return input >= 0 && input < 32 && (StatusFlags & (1u << input)) != 0;
        }

        public bool GetTouchInEvent()
        {
            return IsEventSet((int)EventsEvent.TOUCH);
        }

        /// <summary>
        /// The Navigation code in status bits 28 to 30; codes past Right read as None.
        /// </summary>
        public Navigation GetNavigation()
        {
            var code = (StatusFlags >> (int)EventsStatus.SWIPE0) & 0x7;
            return code <= (uint)Navigation.Right ? (Navigation)code : Navigation.None;
        }

        /// <summary>
        /// The on state of all twelve soft buttons, BTN0 first.
        /// </summary>
        public List<bool> GetSoftButtonStates()
        {
            var states = new List<bool>(GarrotiaDeviceInfo.NumberOfSoftButtons);
            for (var i = 0; i < GarrotiaDeviceInfo.NumberOfSoftButtons; i++)
            {
                states.Add(IsStateToggled((int)EventsStatus.BTN0 + i));
            }
            return states;
        }

        private bool IsEventSet(int bit)
        {
            return (EventFlags & (1u << bit)) != 0;
        }
    }
}
