/*
 * Stores three plugins through the program's services, then changes PluginsViewModel's search
 * text, AU toggle, vendor picker and category picker. It calls FilterChanged after each change, as
 * the view does, and checks which names remain and in what order. The order is by name regardless
 * of case: "alpha Synth" comes first, although an ordinal sort would put "Mid" and "Zeta" ahead of
 * a lower-case "a".
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Desktop;
using NODE.Desktop.ViewModels;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Desktop;

public class PluginsViewModelTests
{
    [AvaloniaFact]
    public async Task SearchFormatVendorAndCategoryNarrowTheStoredPluginsSortedByName()
    {
        var folder = Directory.CreateTempSubdirectory("node-plugins-").FullName;
        var services = Program.ConfigureServices(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(folder, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
        }).Build());
        var database = services.GetRequiredService<ISqliteNodeDatabaseService>();
        // Categories are stored with a bare "|" separator, and one of the three plugins is AU.
        foreach (var (name, vendor, category, format, type) in new[]
                 {
                     ("Zeta Verb", "Beta Audio", "Fx|Reverb", PluginFormat.VST3, PluginType.Effect),
                     ("alpha Synth", "Alpha Audio", "Instrument|Synth", PluginFormat.VST3, PluginType.Instrument),
                     ("Mid Delay", "Alpha Audio", "Fx|Delay", PluginFormat.AU, PluginType.Effect),
                 })
        {
            await database.CreatePluginAsync(new Plugin { Name = name, Vendor = vendor, Version = "1.0.0", Category = category, Format = format, Type = type, Path = "/plugins/" + name });
        }

        // Built after the plugins are stored, it loads them itself; the view then calls
        // FilterChanged after each change of the search box, toggles and pickers.
        var plugins = services.GetRequiredService<PluginsViewModel>();
        // The view model loads the stored plugins on its own. The test polls every 50 ms, at most
        // 100 times (5 s), until all three appear.
        for (var i = 0; i < 100 && plugins.FilteredPlugins.Count < 3; i++)
        {
            await Task.Delay(50);
        }
        // Applies a change, reruns the filter as the view would, and returns the names now shown.
        string[] Shown(Action change)
        {
            change();
            plugins.FilterChanged();
            return plugins.FilteredPlugins.Select(p => p.Name).ToArray();
        }

        Assert.Equal(["alpha Synth", "Mid Delay", "Zeta Verb"], Shown(() => { }));
        // No name holds a capital E, so the search ignores case. "Mid Delay" and "Zeta Verb"
        // contain an "e", and "alpha Synth" does not, although its category "Instrument" does.
        Assert.Equal(["Mid Delay", "Zeta Verb"], Shown(() => plugins.SearchText = "E"));
        // Mid Delay is the only AU plugin, so turning AU off leaves Zeta Verb alone.
        Assert.Equal(["Zeta Verb"], Shown(() => plugins.ShowAUPlugins = false));
        // With the search cleared and AU back on, the vendor picker alone keeps the two "Alpha
        // Audio" plugins.
        Assert.Equal(["alpha Synth", "Mid Delay"], Shown(() =>
        {
            plugins.SearchText = "";
            plugins.ShowAUPlugins = true;
            plugins.SelectedSortOptionVendor = "Alpha Audio";
        }));
        // "None" comes first, then the categories sorted and shown with " | " around the
        // separator.
        Assert.Equal(["None", "Fx | Delay", "Fx | Reverb", "Instrument | Synth"], plugins.SortOptionsCategory);
        // Index 1 is "Fx | Delay". Together with the vendor still set to Alpha Audio, only Mid
        // Delay matches.
        Assert.Equal(["Mid Delay"], Shown(() => plugins.SelectedSortOptionCategory = plugins.SortOptionsCategory[1]));
    }
}
