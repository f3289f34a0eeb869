/*
 * Handshake codes 0 to 7, sent as the first byte of PkgHandshake.
 */
namespace NODE.Core.Enums
{
    public enum HandshakeState
    {
        INIT = 0,
        RUN = 1,
        ERROR = 2,
        RESTART = 3,
        DFU = 4,
        MESSAGE = 5,
        REQUEST = 6,
        RESPONSE = 7,
    }
}
