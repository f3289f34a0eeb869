namespace NODE.Core.Enums;

/// <summary>
/// First byte of every USB frame. UsbPkg switches on these values, so they must match the device.
/// </summary>
public enum PackageType
{
    HANDSHAKE = 0x01,

    TEXT = 0x04,
    IMAGE_REQUEST = 0x05,
    IMAGE_START = 0x06,
    IMAGE_DATA = 0x07,
    PAGE_SETUP = 0x10, // = 16
    TYPE = 0x11, // = 17
    POSI = 0x12, // = 18
    EVENTS = 0x13, // = 19
    ENC_CONF1 = 0x14, // = 20
    ENC_CONF2 = 0x15, // = 21
    /// <summary>
    /// 0xEF is the largest value and still fits in the single header byte.
    /// </summary>
    DEVICE_INFO = 0xEF, // = 239
    /// <summary>
    /// Host to device: the LEDStates values, then the left and right InfoSelector states.
    /// </summary>
    LED_STATE = 0x16 // = 22
}
