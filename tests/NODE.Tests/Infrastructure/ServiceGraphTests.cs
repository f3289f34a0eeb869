/*
 * Builds the container with AddNodeServices, with databases in a temporary folder, and resolves
 * every registered service type from a scope. It checks that the DAW factory returns
 * AbletonService for DAW.ABLETONLIVE. It then works the scanner queue in order: two paths are
 * queued, a duplicate is refused, one job is popped into Scanning and marked Scanned, and the
 * counts are checked.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models.PluginScan;
using NODE.Infrastructure;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Infrastructure;

public class ServiceGraphTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("node-services-").FullName;

    [Fact]
    public async Task EveryRegisteredServiceResolvesAndTheScannerQueueRunsThroughIt()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(_folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(_folder, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
        }).Build();
        var services = new ServiceCollection().AddNodeServices(configuration);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();

        // An open generic definition can't be resolved by its own type, so those are skipped.
        // Resolving from a scope lets scoped services resolve as well.
        foreach (var descriptor in services.Where(d => !d.ServiceType.IsGenericTypeDefinition))
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(descriptor.ServiceType));
        }
        Assert.IsType<AbletonService>(provider.GetRequiredService<DawServiceFactory>().GetService(DAW.ABLETONLIVE));

        var queue = scope.ServiceProvider.GetRequiredService<IScannerDatabaseService>();
        foreach (var path in new[] { "/plugins/A.vst3", "/plugins/B.vst3" })
        {
            // True means the path was new and a row was added.
            Assert.True(await queue.CreatePluginScanDataIfNotExists(new PluginScanJob { PluginPath = path, Status = ScanStatus.Queued, IsBundle = true }));
        }
        // The path is already queued, so this returns false even though IsBundle differs.
        Assert.False(await queue.CreatePluginScanDataIfNotExists(new PluginScanJob { PluginPath = "/plugins/A.vst3", Status = ScanStatus.Queued }));

        // Which of the two jobs comes out is not checked. The popped job must read back as
        // Scanning by its path.
        var job = await queue.PopNextPluginToScan();
        Assert.Equal(ScanStatus.Scanning, (await queue.GetPluginScanJobByPath(job!.PluginPath))!.Status);
        await queue.UpdatePluginScanDataStatusAndError(job.PluginPath, ScanStatus.Scanned, string.Empty);

        // One job is Scanned, one is still Queued, and 2 rows exist in all, since the refused
        // duplicate added none.
        Assert.Equal(1, await queue.GetNumberOfPluginScansByStatus(ScanStatus.Scanned));
        Assert.Equal(1, await queue.GetNumberOfPluginScansByStatus(ScanStatus.Queued));
        Assert.Equal(2, await queue.GetPluginCount());
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
