using System.IO;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// Handshake packet carrying a HandshakeState; from the device it is followed by the firmware
    /// version as three bytes, major, minor and patch.
    /// </summary>
    public class PkgHandshake : IPackage
    {
        public HandshakeState State { get; set; }

        public byte Major { get; set; }
        public byte Minor { get; set; }
        public byte Patch { get; set; }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);
            // Only the state byte is written; UsbPkg pads the rest of the payload with zeros.
            writer.Write((byte)State);

            return memoryStream.ToArray();
        }

        public static PkgHandshake FromBytes(byte[] bytes)
        {
            using var memoryStream = new MemoryStream(bytes);
            using var reader = new BinaryReader(memoryStream);

            // Reads the state byte and, when present, the three version bytes; the rest of the
            // payload is padding, and a one-byte payload gives version 0.0.0.
            var state = (HandshakeState)reader.ReadByte();
            var handshake = new PkgHandshake { State = state };
            if (bytes.Length >= 4)
            {
                handshake.Major = reader.ReadByte();
                handshake.Minor = reader.ReadByte();
                handshake.Patch = reader.ReadByte();
            }
            return handshake;
        }
    }
}
