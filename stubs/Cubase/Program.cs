// Stand-in for Cubase running N.O.D.E's MIDI remote script (Resources/CubaseScripts/Tallavik_Garrotia.js)
// on the far side of the NODEMIDI ports. It pretends to host the plug-ins whose description files it
// is given, all on one track, and speaks the SysEx protocol of the program's MidiSysexHelper/Sysex
// (see CubaseScript.cs). It prints what it receives and what it sends.
//
// The ports come from the rtmidi stand-in (stubs/rtmidi), which relays them over loopback UDP, one
// MIDI message a datagram:
//   NODEMIDI-In  (program -> Cubase): this listens on 127.0.0.1:$NODEMIDI_IN_UDP_PORT  (7421)
//   NODEMIDI-Out (Cubase -> program): this sends to  127.0.0.1:$NODEMIDI_OUT_UDP_PORT (7420)
//
//   dotnet run --project stubs/Cubase -- <plugin.txt or .vst3 bundle> [more ...]
using System.Net;
using System.Net.Sockets;
using NODE.Stubs.Cubase;
using PluginScannerStub;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: CubaseStub <plugin.txt or .vst3 bundle> [more ...]");
    return 2;
}

List<PluginDescription> plugins = args.Select(PluginDescription.ReadForDaw).ToList();
int listenPort = PortFromEnvironment("NODEMIDI_IN_UDP_PORT", 7421);
var programEndPoint = new IPEndPoint(IPAddress.Loopback, PortFromEnvironment("NODEMIDI_OUT_UDP_PORT", 7420));

using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, listenPort));
var script = new CubaseScript(plugins, message => udp.Send(message, message.Length, programEndPoint));
Console.WriteLine($"Cubase stand-in: NODEMIDI-In on UDP {listenPort}, NODEMIDI-Out to UDP {programEndPoint.Port}; " +
                  $"track \"{CubaseScript.TrackName}\" with {string.Join(", ", plugins.Select(p => p.Name))}");

// The script reports the selected track and plug-in when it starts, as it does when Cubase
// activates it; a program that is already running picks them up without a new connect.
script.Announce();

while (true)
{
    IPEndPoint? sender = null;
    byte[] message = udp.Receive(ref sender);
    try
    {
        script.Handle(message);
    }
    catch (Exception e)
    {
        Console.WriteLine($"<- {Convert.ToHexString(message)}: {e.Message}");
    }
}

static int PortFromEnvironment(string name, int fallback) =>
    int.TryParse(Environment.GetEnvironmentVariable(name), out int port) && port is > 0 and < 65536 ? port : fallback;
