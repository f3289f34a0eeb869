using System.IO;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// Image request packet: state byte, then the background image id as uint32 (little-endian).
    /// </summary>
    public class PkgImageRequest : IPackage
    {
        public ImageRequestState State { get; set; }

        public uint ImgId { get; set; }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);
            writer.Write((byte)State);
            writer.Write(ImgId);
            return memoryStream.ToArray();
        }

        public static PkgImageRequest FromBytes(byte[] bytes)
        {
            using var memoryStream = new MemoryStream(bytes);
            using var reader = new BinaryReader(memoryStream);

            var state = (ImageRequestState)reader.ReadByte();
            var imgId = reader.ReadUInt32();

            return new PkgImageRequest { State = state, ImgId = imgId };
        }
    }
}
