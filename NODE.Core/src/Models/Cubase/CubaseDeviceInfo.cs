/*
 * Describes one device on a Cubase track; name, vendor, version and format must be set at
 * creation.
 */
namespace NODE.Core.Models.Cubase;

public class CubaseDeviceInfo
{
    public required string Name { get; set; }
    public required string Vendor { get; set; }
    public required string Version { get; set; }
    public required string Format { get; set; }
    public int Index { get; set; }
    public int NumberOfDevicesOnCurrentTrack { get; set; }
}
