/*
 * Wraps a caller-supplied byte array as an image payload; ToBytes returns that same array, with no
 * copy and no size check.
 */
namespace NODE.Core.Entities.Communication
{
    public class PkgImageData : IPackage
    {
        public required byte[] Bytes { get; set; }

        /// <summary>
        /// To binary representation
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            return Bytes;
        }
    }
    
    
}
