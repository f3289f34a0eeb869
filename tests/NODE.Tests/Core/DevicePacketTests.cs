/*
 * Checks the device frame codec in UsbPkg. A frame is one type byte followed by PAYLOAD_SIZE
 * payload bytes; frames are parsed into typed payloads and built back with ToBytes.
 */
using NODE.Core.Entities;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;

namespace NODE.Tests.Core;

public class DevicePacketTests
{
    [Fact]
    public void EventsFrameFromDeviceGivesTurnedKnobsPressedSwitchesAndPositions()
    {
        // Payload layout used here: event bits in bytes 1 to 4, status bits in bytes 5 to 8, then
        // a two-byte value for each knob from byte 9. Knob 3's value therefore starts at byte 9 +
        // 2*3 = 15.
        var frame = new byte[1 + PackageConstans.PAYLOAD_SIZE];
        frame[0] = (byte)PackageType.EVENTS;
        // Each flag is the bit at its enum's position: EN3 marks knob 3 as turned, SW5 marks a
        // switch event and TOUCH marks a touch.
        uint events = (1u << (int)EventsEvent.EN3) | (1u << (int)EventsEvent.SW5) | (1u << (int)EventsEvent.TOUCH);
        uint status = (1u << (int)EventsStatus.SW5) | (1u << (int)EventsStatus.BTN2);
        BitConverter.GetBytes(events).CopyTo(frame, 1);
        BitConverter.GetBytes(status).CopyTo(frame, 5);
        BitConverter.GetBytes((ushort)42).CopyTo(frame, 9 + 2 * 3);

        var pkg = UsbPkg.Parse(frame, PackageConstans.PAYLOAD_SIZE);

        var events2 = Assert.IsType<PkgEvents>(pkg!.Payload);
        Assert.Equal(new[] { 3 }, events2.GetKnobsInEvent());
        Assert.Equal(42, events2.GetKnobValue(3));
        Assert.Equal(new[] { (int)EventsEvent.SW5 }, events2.GetSwitchesInEvent());
        Assert.True(events2.IsStateToggled((int)EventsStatus.SW5));
        Assert.True(events2.GetTouchInEvent());
        Assert.Equal(new[] { false, false, true }, events2.GetSoftButtonStates().Take(3));
    }

    [Fact]
    public void FrameOfWrongLengthIsRefusedAndTooLongTextThrows()
    {
        // The array is one byte short because it has no room for the type byte, so Parse returns
        // null.
        Assert.Null(UsbPkg.Parse(new byte[PackageConstans.PAYLOAD_SIZE], PackageConstans.PAYLOAD_SIZE));

        var text = UsbPkg.Build(PackageType.TEXT, System.Text.Encoding.UTF8.GetBytes(new string('x', PackageConstans.PAYLOAD_SIZE + 1)).ToList());
        // A payload of PAYLOAD_SIZE + 1 bytes cannot fit. Assert.Throws requires exactly the base
        // Exception type.
        Assert.Throws<Exception>(() => text.ToBytes(PackageConstans.PAYLOAD_SIZE));
    }

    [Fact]
    public void HandshakeAndImageRequestSurviveTheWireBothWays()
    {
        // 70000 is above 65535, so getting it back after a round trip shows the id is carried in
        // more than two bytes.
        var bytes = UsbPkg.Build(PackageType.IMAGE_REQUEST, new PkgImageRequest { ImgId = 70000 }).ToBytes(PackageConstans.PAYLOAD_SIZE);
        var request = Assert.IsType<PkgImageRequest>(UsbPkg.Parse(bytes, PackageConstans.PAYLOAD_SIZE)!.Payload);
        Assert.Equal(70000u, request.ImgId);

        var handshakeFrame = new byte[1 + PackageConstans.PAYLOAD_SIZE];
        handshakeFrame[0] = (byte)PackageType.HANDSHAKE;
        // Handshake payload: the state is in byte 1, then major, minor and patch are in bytes 2 to
        // 4.
        handshakeFrame[1] = (byte)HandshakeState.INIT;
        handshakeFrame[2] = 1; handshakeFrame[3] = 4; handshakeFrame[4] = 2;
        var handshake = Assert.IsType<PkgHandshake>(UsbPkg.Parse(handshakeFrame, PackageConstans.PAYLOAD_SIZE)!.Payload);
        Assert.Equal((HandshakeState.INIT, (byte)1, (byte)4, (byte)2), (handshake.State, handshake.Major, handshake.Minor, handshake.Patch));
    }

    [Fact]
    public void EachButtonBehaviourTravelsWithItsOwnCode()
    {
        var type = new PkgType();
        type.SetButtonControlBehaviorTypeAtIndex(0, ControlBehaviorType.Toggle);
        type.SetButtonControlBehaviorTypeAtIndex(1, ControlBehaviorType.Momentary);
        type.SetButtonControlBehaviorTypeAtIndex(2, ControlBehaviorType.ABToggle);

        var received = PkgType.FromBytes(type.ToBytes());
        // Each button takes two bits in BtnType. Shifting by b*2 and masking with 3 gives 1 for
        // Toggle, 2 for Momentary and 3 for ABToggle.
        Assert.Equal(new uint[] { 1, 2, 3 }, Enumerable.Range(0, 3).Select(b => (received.BtnType >> (b * 2)) & 3));
    }
}
