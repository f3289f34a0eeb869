/*
 * Converts knob configuration to and from a 17-byte little-endian layout: resolution index as
 * uint16, eight signed state bytes, a granularity byte, a float offset and a uint16 resolution.
 * ToBytes and FromBytes use the same field order, so a round trip keeps values that fit their wire
 * widths; the int properties are truncated to 16 or 8 bits on write.
 */
using System.IO;
using System.Linq;

namespace NODE.Core.Entities.Communication
{
    public class PkgKnobConf : IPackage
    {
        private const int KnobStateLength = 8;

        public sbyte[] State { get; set; } = new sbyte[KnobStateLength];

        public int ResolutionIndex { get; set; }
        public int Granularity { get; set; }
        public float Offset { get; set; }
        public int Resolution { get; set; }


        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);

            writer.Write((ushort)ResolutionIndex);

            foreach (var data in State)
            {
                writer.Write(data);
            }

            writer.Write((byte)Granularity);
            writer.Write(Offset);
            writer.Write((ushort)Resolution);

            return memoryStream.ToArray();
        }

        public static PkgKnobConf FromBytes(byte[] bytes)
        {
            var ret = new PkgKnobConf();

            using var memoryStream = new MemoryStream(bytes);
            using var reader = new BinaryReader(memoryStream);

            ret.ResolutionIndex = reader.ReadUInt16();
            // sizeof(sbyte) is 1, so this reads exactly eight bytes and reinterprets each one as
            // signed; for example, 0xFF becomes -1.
            ret.State = reader.ReadBytes(KnobStateLength / sizeof(sbyte)).Select(b => (sbyte)b).ToArray();

            ret.Granularity = reader.ReadByte();
            ret.Offset = reader.ReadSingle();
            ret.Resolution = reader.ReadUInt16();

            return ret;
        }
    }
}
