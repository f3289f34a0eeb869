using System.IO;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// One-byte handshake packet carrying a HandshakeState.
    /// </summary>
    public class PkgHandshake : IPackage
    {
        public HandshakeState State { get; set; }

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

            // Reads only the first byte and ignores the padding, so any payload of at least one
            // byte parses.
            var state = (HandshakeState)reader.ReadByte();
            return new PkgHandshake { State = state };
        }
    }
}
