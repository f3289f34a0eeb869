/*
 * Serializes the image-start payload as one byte, the chunk count, so counts above 255 cannot be
 * expressed; UsbPkg copies it into the front of a zero-filled payload.
 */
using System.IO;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    public class PkgImageStart : IPackage
    {
        public byte Chunks { get; set; }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);
            writer.Write(Chunks);
            return memoryStream.ToArray();
        }
    }
}
