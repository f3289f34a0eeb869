/*
 * Frames device traffic as one header byte naming the PackageType, followed by a fixed-size
 * payload. For sending, Build pairs a header with a payload object, and ToBytes serializes it by
 * header into a zero-filled payload of the size the caller passes, so shorter packets end in
 * zeros. For receiving, Parse checks the frame length, then decodes the payload by header into a
 * packet object or leaves it as raw bytes. A frame parses only when its length is one plus the
 * payloadSize given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NODE.Core.Enums;

namespace NODE.Core.Entities.Communication
{
    public class UsbPkg
    {
        /// <summary>
        /// Selects both the first frame byte and the packet class that ToBytes casts Payload to.
        /// </summary>
        public PackageType Header { get; set; }

        /// <summary>
        /// Can either be List of byte or the PkgHandshake
        /// </summary>
        public required object Payload { get; set; }

        public static UsbPkg Build(PackageType header, object payload)
        {
            return new UsbPkg
            {
                Header = header,
                Payload = payload
            };
        }

        public byte[] ToBytes(int payloadSize)
        {
            // Starts zero-filled, so any bytes a packet does not write go out as 0.
            byte[] payloadBytes = new byte[payloadSize];

            switch (Header)
            {
                // Payload must match the header's packet class, or the cast throws
                // InvalidCastException; a serialized packet longer than payloadSize makes
                // Array.Copy throw.
                case PackageType.HANDSHAKE:
                    var pkgHandshake = (PkgHandshake)Payload;
                    byte[] handshakeBytes = pkgHandshake.ToBytes();
                    System.Array.Copy(handshakeBytes, payloadBytes, handshakeBytes.Length);
                    break;
                case PackageType.IMAGE_REQUEST:
                    var pkgImageRequest = (PkgImageRequest)Payload;
                    byte[] imageRequestBytes = pkgImageRequest.ToBytes();
                    System.Array.Copy(imageRequestBytes, payloadBytes, imageRequestBytes.Length);
                    break;
                case PackageType.IMAGE_START:
                    var pkgImageStart = (PkgImageStart)Payload;
                    byte[] imageStartBytes = pkgImageStart.ToBytes();
                    System.Array.Copy(imageStartBytes, payloadBytes, imageStartBytes.Length);
                    break;
                case PackageType.IMAGE_DATA:
                    var pkgImageData = (PkgImageData)Payload;
                    byte[] imageDataBytes = pkgImageData.ToBytes();
                    System.Array.Copy(imageDataBytes, payloadBytes, imageDataBytes.Length);
                    break;
                case PackageType.PAGE_SETUP:
                    var pkgPageSetup = (PkgPageSetup)Payload;
                    byte[] pageSetupBytes = pkgPageSetup.ToBytes();
                    System.Array.Copy(pageSetupBytes, payloadBytes, pageSetupBytes.Length);
                    break;
                case PackageType.TYPE:
                    var pkgType = (PkgType)Payload;
                    byte[] typeBytes = pkgType.ToBytes();
                    System.Array.Copy(typeBytes, payloadBytes, typeBytes.Length);
                    break;
                case PackageType.POSI:
                    var pkgPosition = (PkgPosition)Payload;
                    byte[] posiBytes = pkgPosition.ToBytes();
                    System.Array.Copy(posiBytes, payloadBytes, posiBytes.Length);
                    break;
                case PackageType.ENC_CONF1:
                    var pkgEncConf1 = (PkgKnobConf)Payload;
                    byte[] encConf1Bytes = pkgEncConf1.ToBytes();
                    System.Array.Copy(encConf1Bytes, payloadBytes, encConf1Bytes.Length);
                    break;

                case PackageType.ENC_CONF2:
                    var pkgEncConf2 = (PkgKnobConf)Payload;
                    byte[] encConf2Bytes = pkgEncConf2.ToBytes();
                    System.Array.Copy(encConf2Bytes, payloadBytes, encConf2Bytes.Length);
                    break;
                default:
                    // Headers without a packet class, such as TEXT or LED_STATE, need Payload to
                    // be a List<byte>.
                    var payloadBytesList = (List<byte>)Payload;
                    byte[] payloadBytesArray = payloadBytesList.ToArray();

                    // Check size
                    if (payloadBytesArray.Length > PackageConstans.PAYLOAD_SIZE)
                    {
                        // For TEXT, the message includes the decoded string, whose character count
                        // can differ from the byte count that failed the check; for example, 20
                        // two-byte characters are 40 bytes.
                        if (Header == PackageType.TEXT)
                        {
                            var textContent = Encoding.UTF8.GetString(payloadBytesArray);

                            throw new Exception($"Text: {textContent} with length {textContent.Length} exceeds maximum of {PackageConstans.PAYLOAD_SIZE} characters");
                        }

                        throw new Exception($"Data length {payloadBytesArray.Length} exceeds maximum of {PackageConstans.PAYLOAD_SIZE} bytes");
                    }

                    System.Array.Copy(payloadBytesArray, payloadBytes, payloadBytesArray.Length);
                    break;
            }
            // Add header to the byte array
            var byteArray = new byte[1 + payloadSize];
            // With payloadSize 32, a RUN handshake gives 33 bytes: the 0x01 header, the 0x01
            // state, then 31 zeros.
            byteArray[0] = (byte)Header;
            System.Array.Copy(payloadBytes, 0, byteArray, 1, payloadSize);
            return byteArray;
        }

        public static UsbPkg? Parse(byte[] data, int payloadSize)
        {
            // A frame of any other length returns null instead of throwing, so callers must check
            // for null.
            if (data.Length != 1 + payloadSize)
            {
                return null;
            }

            // Read the first byte (package type header)
            var packageType = (PackageType)data[0];
            object payload = null;

            // Parse the remaining bytes based on the package type
            switch (packageType)
            {
                case PackageType.HANDSHAKE:
                    // Skip and Take copy exactly the payloadSize bytes after the header, because
                    // the length was checked above; a payloadSize of 4 or more lets PkgHandshake
                    // read the firmware version.
                    payload = PkgHandshake.FromBytes(data.Skip(1).Take(payloadSize).ToArray());
                    break;
                case PackageType.IMAGE_REQUEST:
                    payload = PkgImageRequest.FromBytes(data.Skip(1).Take(payloadSize).ToArray());
                    break;
                case PackageType.EVENTS:
                    // A 32-byte payload also fills the flags and knob positions, since 8 + 2 * 12
                    // = 32.
                    payload = PkgEvents.FromBytes(data.Skip(1).Take(payloadSize).ToArray());
                    break;
                case PackageType.DEVICE_INFO:
                    payload = PkgDeviceInfo.FromBytes(data.Skip(1).Take(payloadSize).ToArray());
                    break;
                // Any other header, including byte values not defined in PackageType, keeps its
                // payload as a raw byte[] copy.
                default:
                    payload = data.Skip(1).Take(payloadSize).ToArray();
                    break;
            }

            return new UsbPkg
            {
                Header = packageType,
                Payload = payload
            };
        }
    }
}
