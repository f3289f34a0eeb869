/*
 * Defines the contract for turning a payload into bytes, and the 32-byte payload size that other
 * packets use.
 */
namespace NODE.Core.Entities.Communication
{
    public interface IPackage
    {
        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes();
    }

    public static class PackageConstans
    {
        public const int PAYLOAD_SIZE = 32; 
    }
}
