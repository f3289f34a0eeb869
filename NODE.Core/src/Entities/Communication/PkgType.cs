/*
 * Packs per-control behavior codes and knob step counts into a fixed 32-byte payload: knob type
 * bits, then button type bits, then twelve uint16 step counts, all little-endian. Callers build
 * the two bit fields through the setter methods, where each control takes a 2-bit slot, and UsbPkg
 * sends the result under the TYPE header. FromBytes reverses ToBytes and accepts exactly 32 bytes
 * only.
 */
using System.IO;

using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    public class PkgType
    {
        public uint KnobType { get; set; }

        public uint BtnType { get; set; }

        /// <summary>
        /// Holds the steps for each knob, indexed by device knob index; with twelve entries the
        /// payload is 4 + 4 + 12 * 2 = 32 bytes exactly.
        /// </summary>
        public ushort[] ParamterSteps { get; set; } = new ushort[GarrotiaDeviceInfo.NumberOfKnobs];

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            using var memoryStream = new MemoryStream();
            using var writer = new BinaryWriter(memoryStream);

            writer.Write(KnobType);
            writer.Write(BtnType);

            foreach (var step in ParamterSteps)
            {
                writer.Write(step);
            }

            // Padding applies only when ParamterSteps holds fewer than twelve entries; a longer
            // array is returned unpadded and exceeds 32 bytes.
            var originalBytes = memoryStream.ToArray();
            
            // Pad to 32 bytes if necessary
            if (originalBytes.Length < PackageConstans.PAYLOAD_SIZE)
            {
                var paddedBytes = new byte[PackageConstans.PAYLOAD_SIZE];
                System.Array.Copy(originalBytes, paddedBytes, originalBytes.Length);
                return paddedBytes;
            }
            
            return originalBytes;
        }

        /// <summary>
        /// From binary representation
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException"></exception>
        public static PkgType FromBytes(byte[] bytes)
        {
            if (bytes.Length != PackageConstans.PAYLOAD_SIZE)
            {
                throw new System.ArgumentException($"Byte array must be {PackageConstans.PAYLOAD_SIZE} bytes long.");
            }

            using var memoryStream = new MemoryStream(bytes);
            using var reader = new BinaryReader(memoryStream);

            var ret = new PkgType
            {
                KnobType = reader.ReadUInt32(),
                BtnType = reader.ReadUInt32()
            };

            // Reads as many steps as the default array holds (twelve), which uses the remaining 24
            // bytes.
            for (var i = 0; i < ret.ParamterSteps.Length; i++)
            {
                ret.ParamterSteps[i] = reader.ReadUInt16();
            }
            
			return ret;
        }

        public void SetKnobBehaviorTypeAtIndex(int index, ControlBehaviorType controlBehaviorType)
        {
            if (index < 0 || index >= GarrotiaDeviceInfo.NumberOfKnobs)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index), $"Index must be between 0 and {GarrotiaDeviceInfo.NumberOfKnobs - 1}.");
            }

            // Each index owns bits index*2 and index*2+1. Pan writes 01, Discrete writes 10 and
            // DiscreteWrapping writes 11; for example, index 3 with Discrete sets 2 << 6 = 0x80.
            // Other values set nothing, and bits are only ORed in, never cleared.
            switch (controlBehaviorType)
            {
                case ControlBehaviorType.Pan:
                    KnobType |= (uint)(1 << (index * 2));
                    break;
                case ControlBehaviorType.Discrete:
                    KnobType |= (uint)(2 << (index * 2));
                    break;
                case ControlBehaviorType.DiscreteWrapping:
                    KnobType |= (uint)(3 << (index * 2));
                    break;
            }
        }

        public void SetButtonControlBehaviorTypeAtIndex(int index, ControlBehaviorType controlBehaviorType)
        {
            // Buttons are bounded by the knob count, twelve, which gives slots in bits 0 to 23.
            if (index < 0 || index >= GarrotiaDeviceInfo.NumberOfKnobs)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index), $"Index must be between 0 and {GarrotiaDeviceInfo.NumberOfKnobs - 1}.");
            }
            
            // Uses the same 2-bit slots as knobs: Toggle writes 01, Momentary 10 and ABToggle 11;
            // any other behavior leaves BtnType unchanged.
            switch (controlBehaviorType)
            {
                case ControlBehaviorType.Toggle:
                    BtnType |= (uint)(1 << (index * 2));
                    break;
                case ControlBehaviorType.Momentary:
                    BtnType |= (uint)(2 << (index * 2));
                    break;
                case ControlBehaviorType.ABToggle:
                    BtnType |= (uint)(3 << (index * 2));
                    break;
            }
        }
    }
}
