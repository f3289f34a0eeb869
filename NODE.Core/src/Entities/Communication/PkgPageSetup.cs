using System.IO;

namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// Page settings packet, 2 + 2 + 1 + 1 = 6 bytes.
    /// </summary>
    public class PkgPageSetup : IPackage
    {
        public ushort KnobState { get; set; } = 0;
        /// <summary>
        /// Supported seconds: 2 (default) - 3 - 4 - 5 - 6 - 8 (max), e.g. 3000 = 3 seconds
        /// </summary>
        public ushort ReversalTimerTimeoutMs { get; set; } = 1500;
        public byte TrackingReversal { get; set; } = 0;
        /// <summary>
        /// Add double of value for each modifier on the modifier mapping, i.e. 
        /// </summary>
        public byte ModifierButtonState { get; set; }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            // The field order below is the wire order, and the ushorts are little-endian.
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);
            
            writer.Write(KnobState);
            writer.Write(ReversalTimerTimeoutMs);
            writer.Write(TrackingReversal);
            writer.Write(ModifierButtonState);

            return memoryStream.ToArray();
        }
    }
}
