namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// Device info packet; the payload is kept as received.
    /// </summary>
    public class PkgDeviceInfo
    {
        public byte[] Data { get; set; } = System.Array.Empty<byte>();

        public static PkgDeviceInfo FromBytes(byte[] bytes)
        {
            return new PkgDeviceInfo { Data = bytes };
        }
    }
}
