using System.IO;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    public class PkgImageRequest : IPackage
    {
        public ImageRequestState State { get; set; }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);
            writer.Write((byte)State);
            return memoryStream.ToArray();
        }

        public static PkgImageRequest FromBytes(byte[] bytes)
        {
            using var memoryStream = new MemoryStream(bytes);
            using var reader = new BinaryReader(memoryStream);

            var state = (ImageRequestState)reader.ReadByte();

            return new PkgImageRequest { State = state };
        }
    }
}
