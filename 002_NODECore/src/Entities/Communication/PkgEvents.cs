using System.IO;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// Device event packet: event byte, status byte, value byte, and an optional 4-byte float.
    /// </summary>
    public class PkgEvents : IPackage
    {
        public EventsEvent Event { get; set; }
        public byte EnumStatus { get; set; }
        public byte Value { get; set; }
        public float? FloatValue { get; set; }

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
            
            var eventValue = (EventsEvent)reader.ReadByte();
            var status = reader.ReadByte();
            var value = reader.ReadByte();
            float floatValue = 0;
            
            // A padded 32-byte payload always has more bytes, so the float is always read from
            // bytes 3 to 6. If 1 to 3 bytes remain, ReadSingle throws EndOfStreamException.
            if (memoryStream.Position < memoryStream.Length)
            {
                floatValue = reader.ReadSingle();
            }

            // The event goes back through a byte cast so the constructor can be reused; the float
            // is never null here.
            return new PkgEvents((byte)eventValue, status, value, floatValue);
        }
    }
}
