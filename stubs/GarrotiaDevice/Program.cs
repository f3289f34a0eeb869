// Stand-in for the Garrotia USB HID device (VID 0x3847, PID 0x0100) that NODE's
// GarrotiaCommunicationService (NODE.Infrastructure) opens; no HID device exists here. It
// listens on loopback TCP, where the program connects when its GarrotiaDeviceAddress setting
// (appsettings.json or NODE_GarrotiaDeviceAddress) holds this address, answers the handshake,
// sends the events typed on stdin or listed in a script file, and prints every frame the program
// sends. See README.md.
//
//   GarrotiaDevice [ip:port] [script file]      (default 127.0.0.1:7402)
//
// The script runs on every connection once the handshake is done; stdin is read all the time.
// When the connection closes, the stand-in waits for the next one.
using System.Net;
using System.Net.Sockets;
using NODE.Core.Enums;
using NODE.Stubs.GarrotiaDevice;

const string Usage = """
    commands (one per line; # starts a comment):
      knob <0-11> <+/-detents>      turn a knob
      encoder <0-13> <+/-detents>   0-11 are the knobs; 12 = left navigation encoder
                                    (-1 left, +1 right), 13 = right one (-1 up, +1 down)
      press <0-16> / release <0-16> switch down / up (12, 13 encoder pushes; 14 undo; 15 redo; 16 bypass)
      touch                         touch the screen
      soft <0-11> [on|off]          touch soft button n (no on/off: toggle it)
      nav <up|down|left|right>      swipe on the screen
      image <id>                    ask for background image id
      info <text>                   send a DEVICE_INFO frame with the text
      wait <ms>                     pause
      unplug                        close the connection
      quit                          stop the stand-in
    """;

IPEndPoint endPoint = IPEndPoint.Parse(args.Length > 0 ? args[0] : "127.0.0.1:7402");
string[] script = args.Length > 1 ? File.ReadAllLines(args[1]) : [];

var listener = new TcpListener(endPoint);
listener.Start();
Console.WriteLine($"Garrotia stand-in listening on {endPoint} (GarrotiaDeviceAddress \"{endPoint}\"); 'help' lists the commands");

DeviceLink? link = null;
_ = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        await RunCommandAsync(line, link);
    }
});

while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    Console.WriteLine($"program connected from {client.Client.RemoteEndPoint}");
    var current = new DeviceLink(client);
    link = current;
    Task reading = current.RunAsync();
    if (script.Length > 0)
    {
        _ = RunScriptAsync(current, reading);
    }
    await reading;
    link = null;
    Console.WriteLine("connection closed; waiting for the program to connect again");
}

async Task RunScriptAsync(DeviceLink current, Task reading)
{
    if (await Task.WhenAny(current.HandshakeDone, reading) != current.HandshakeDone)
    {
        return;
    }
    foreach (string line in script)
    {
        if (reading.IsCompleted)
        {
            return;
        }
        await RunCommandAsync(line, current);
    }
}

async Task RunCommandAsync(string line, DeviceLink? current)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        return;
    }

    try
    {
        switch (words[0])
        {
            case "wait":
                await Task.Delay(int.Parse(words[1]));
                return;
            case "quit":
                Environment.Exit(0);
                return;
            case "help":
                Console.WriteLine(Usage);
                return;
        }

        if (current == null)
        {
            Console.WriteLine($"{line}: no program connected");
            return;
        }

        switch (words[0])
        {
            case "knob":
                current.TurnKnob(Number(words[1], 11), int.Parse(words[2]));
                break;
            case "encoder":
                current.TurnEncoder(Number(words[1], 13), int.Parse(words[2]));
                break;
            case "press":
            case "release":
                current.SetSwitch(Number(words[1], 16), words[0] == "press");
                break;
            case "touch":
                current.Touch();
                break;
            case "soft":
                current.SetSoftButton(Number(words[1], 11), words.Length > 2 ? words[2] == "on" ? true : words[2] == "off" ? false : throw new FormatException("on or off") : null);
                break;
            case "nav":
                current.Swipe(words[1] switch
                {
                    "up" => Navigation.Up,
                    "down" => Navigation.Down,
                    "left" => Navigation.Left,
                    "right" => Navigation.Right,
                    _ => throw new FormatException("up, down, left or right")
                });
                break;
            case "image":
                current.RequestImage(uint.Parse(words[1]));
                break;
            case "info":
                current.SendDeviceInfo(string.Join(' ', words[1..]));
                break;
            case "unplug":
                current.Close();
                break;
            default:
                Console.WriteLine($"{line}: unknown command; 'help' lists them");
                break;
        }
    }
    catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException or IOException or ObjectDisposedException)
    {
        Console.WriteLine($"{line}: {ex.Message}");
    }
}

static int Number(string word, int max)
{
    int number = int.Parse(word);
    return number >= 0 && number <= max ? number : throw new FormatException($"{word} is not within 0-{max}");
}
