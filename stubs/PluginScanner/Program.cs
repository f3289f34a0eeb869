// Stand-in for the plug-in scanner program (PluginScanner.exe; PluginScanner.app on macOS) that
// NODE's PluginScannerService (NODE.Infrastructure) starts once per scanner slot and once per
// screenshot. It loads no plug-in: it reads the description file each bundle carries
// (Contents/Resources/plugin.txt, see PluginDescription.cs and README.md) and reports that.
//
//   scan:       PluginScanner.exe "<working dir>" <scanner index> <port>
//               connects to 127.0.0.1:<port>, says READY and answers every "SCAN<US>path" with
//               DATA (the plug-in as PluginScanData JSON) + PLUGIN_DONE, or with ERROR
//               ("message: path") when the description is missing or broken; on "DONE" it says
//               DONE and exits 0. A bundle holding Contents/Resources/crash makes it exit with 3.
//   screenshot: PluginScanner.exe "<working dir>" 99 0 "<bundle path>" "<plugin name>"
//               draws the plug-in's stand-in window to <working dir>/screenshot_<name>.png.
//
// Frames are ScannerMessage's "identity<US>header<US>payload" (US = \u001f) in UTF-8; the ones it
// sends end with a NUL byte, which is where PluginScannerService.HandleScannerClient cuts them.
using System.Net;
using System.Net.Sockets;
using System.Text;
using PluginScannerStub;

const char Separator = '\u001f';

if (args.Length >= 5 && args[1] == "99")
{
    return TakeScreenshot(args[0], args[3], args[4]);
}

if (args.Length < 3 || !int.TryParse(args[1], out int identity) || !int.TryParse(args[2], out int port))
{
    Console.Error.WriteLine("usage: PluginScanner <working dir> <index> <port> | <working dir> 99 0 <bundle path> <plugin name>");
    return 2;
}

using TcpClient client = new TcpClient();
client.Connect(IPAddress.Loopback, port);
NetworkStream stream = client.GetStream();

Send("READY", "");
while (true)
{
    string? reply = Receive();
    if (reply == null)
    {
        // The program closed the connection (it is stopping): nothing left to do.
        return 0;
    }

    string[] fields = reply.Split(Separator);
    string header = fields.Length > 1 ? fields[1] : "";
    string payload = fields.Length > 2 ? fields[2] : "";

    if (header == "DONE")
    {
        Send("DONE", "");
        return 0;
    }

    if (header != "SCAN")
    {
        Console.Error.WriteLine("Unknown message from N.O.D.E: " + reply);
        continue;
    }

    if (File.Exists(Path.Combine(payload, "Contents", "Resources", "crash")))
    {
        // A plug-in that crashes the scanner while it loads: no answer, a non-zero exit code.
        Console.Error.WriteLine($"Crashed while loading {payload}");
        return 3;
    }

    try
    {
        PluginDescription description = PluginDescription.Read(payload);
        Send("DATA", description.ToScanDataJson(payload));
        Send("PLUGIN_DONE", "");
        Console.Error.WriteLine($"Scanned {payload}: {description.Name} by {description.Vendor}, {description.Parameters.Count} parameters");
    }
    catch (DescriptionException ex)
    {
        // The program splits the payload at ": " into message and path, so the message must not
        // hold that pair itself.
        Send("ERROR", ex.Message.Replace(": ", " - ") + ": " + payload);
        Console.Error.WriteLine($"Scan of {payload} failed: {ex.Message}");
    }
}

void Send(string header, string payload)
{
    byte[] frame = Encoding.UTF8.GetBytes($"{identity}{Separator}{header}{Separator}{payload}\0");
    stream.Write(frame, 0, frame.Length);
}

// The program's frames carry no terminator; it sends exactly one per READY, PLUGIN_DONE or ERROR,
// so everything that has arrived when the stream goes quiet is that one frame.
string? Receive()
{
    byte[] buffer = new byte[8192];
    using MemoryStream received = new MemoryStream();
    do
    {
        int read = stream.Read(buffer, 0, buffer.Length);
        if (read == 0)
        {
            return received.Length > 0 ? Encoding.UTF8.GetString(received.ToArray()).TrimEnd('\0') : null;
        }
        received.Write(buffer, 0, read);
    }
    while (stream.DataAvailable);
    return Encoding.UTF8.GetString(received.ToArray()).TrimEnd('\0');
}

static int TakeScreenshot(string workingDirectory, string bundlePath, string pluginName)
{
    try
    {
        PluginDescription description = PluginDescription.Read(bundlePath);
        Directory.CreateDirectory(workingDirectory);
        string screenshotPath = Path.Combine(workingDirectory, "screenshot_" + pluginName + ".png");
        File.WriteAllBytes(screenshotPath, Screenshot.Draw(description));
        Console.Error.WriteLine("Screenshot written: " + screenshotPath);
        return 0;
    }
    catch (Exception ex) when (ex is DescriptionException or IOException or UnauthorizedAccessException)
    {
        Console.Error.WriteLine($"Screenshot of {bundlePath} failed: {ex.Message}");
        return 1;
    }
}
