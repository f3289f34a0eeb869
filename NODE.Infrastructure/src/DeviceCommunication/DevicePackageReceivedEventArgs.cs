namespace NODE.Infrastructure.DeviceCommunication;

/// <summary>
/// One frame received from the device: the PackageType byte followed by the 32-byte payload, as
/// UsbPkg.Parse expects it.
/// </summary>
public class DevicePackageReceivedEventArgs : EventArgs
{
    public byte[] Data { get; }

    public DevicePackageReceivedEventArgs(byte[] data)
    {
        Data = data;
    }
}
