/*
 * Serializes a parameter position as an int32 id, a float value, then the UTF-8 bytes of Name with
 * no length prefix or terminator, so the name fills every byte after offset 8. DisplayValue is
 * required but is not written.
 */
using System.IO;
using System.Text;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    public class PkgPosition : IPackage
    {
        public PkgPosition()
        {
        }

        public int ParameterId { get; set; }
        public string Name { get; set; } = string.Empty;
        public required float Value { get; set; }
        public required string DisplayValue { get; set; }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);
            writer.Write(ParameterId);
            writer.Write(Value);
            
            if (Name != null)
            {
                writer.Write(Encoding.UTF8.GetBytes(Name));
            }

            return memoryStream.ToArray();
        }
    }
}
