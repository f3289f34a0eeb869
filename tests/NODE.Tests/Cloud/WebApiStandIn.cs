using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Infrastructure;

namespace NODE.Tests.Cloud;

/// <summary>
/// Runs stubs/WebApi (built with the tests through the project reference) on a free loopback port
/// until disposed, and a temporary folder for the program's databases.
/// </summary>
public sealed class WebApiStandIn : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("node-cloud-").FullName;

    public WebApiStandIn(params string[] arguments)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        // tests/NODE.Tests/bin/<configuration>/<framework> → stubs/WebApi/bin/<configuration>/<framework>
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var dll = Path.GetFullPath(Path.Combine(output.FullName, "../../../../../stubs/WebApi/bin", output.Parent!.Name, output.Name, "WebApi.dll"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { dll, "--urls", Url.TrimEnd('/') }.Concat(arguments))
        {
            start.ArgumentList.Add(argument);
        }
        _process = Process.Start(start)!;
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("Application started")) { }
        if (line == null)
        {
            throw new InvalidOperationException($"The web stand-in did not start: {dll}");
        }
        // Keeps reading, so the stand-in never blocks on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();
    }

    /// <summary>The program's settings, with its databases in Folder and the web service here.</summary>
    public IConfiguration Configuration() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Databases:NodeDatabase"] = Path.Combine(Folder, "node.db"),
        ["Databases:ScannerDatabase"] = Path.Combine(Folder, "scanner.db"),
        ["ApiSettings:WebAPI"] = Url,
    }).Build();

    public ServiceProvider Services() => new ServiceCollection().AddNodeServices(Configuration()).BuildServiceProvider();

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Folder, true);
    }
}
