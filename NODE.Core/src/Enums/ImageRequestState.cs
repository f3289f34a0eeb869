namespace NODE.Core.Enums;

/// <summary>
/// Sent as the first byte of PkgImageRequest: the host announces the background image id a page
/// uses, and the device requests the image data for an id it does not have.
/// </summary>
public enum ImageRequestState : byte
{
    Announce = 0,
    Request = 1
}
