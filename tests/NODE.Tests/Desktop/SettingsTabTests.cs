/*
 * Writes a settings.json with two plugin folders under a temporary XDG_CONFIG_HOME and shows
 * SettingsView on the program's SettingsViewModel. It then clicks the second toggle switch and
 * removes one folder through the command. Reading the file back proves that both changes were
 * written at once, with no separate save step. The environment variable is restored in finally,
 * even when an assertion fails.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Desktop;
using NODE.Desktop.ViewModels;
using NODE.Desktop.Views;

namespace NODE.Tests.Desktop;

/// <summary>
/// Runs alone: it points XDG_CONFIG_HOME, where settings.json lives on Linux, at a temporary folder.
/// </summary>
[CollectionDefinition(nameof(SettingsFileCollection), DisableParallelization = true)]
public class SettingsFileCollection;

[Collection(nameof(SettingsFileCollection))]
public class SettingsTabTests
{
    [AvaloniaFact]
    public void TheSettingsTabSavesAToggleAndThePluginFolderListToSettingsJson()
    {
        var folder = Directory.CreateTempSubdirectory("node-settings-").FullName;
        // The file is placed in a NODE subfolder of the config home, where the view model reads
        // and writes it.
        var settingsFile = Path.Combine(folder, "NODE", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
        File.WriteAllText(settingsFile, """{ "PluginFolders": ["/plugins/a", "/plugins/b"] }""");
        // A null previous value unsets the variable again on restore.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Databases:NodeDatabase"] = Path.Combine(folder, "node.db"),
                ["Databases:ScannerDatabase"] = Path.Combine(folder, "scanner.db"),
                ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
            }).Build();
            var viewModel = Program.ConfigureServices(configuration).GetRequiredService<SettingsViewModel>();
            var window = new Window { Content = new SettingsView { DataContext = viewModel } };
            window.Show();

            // The second ToggleSwitch in visual order is the one saved as KeepInTray, as the
            // assertion below shows.
            var keepInTray = window.GetVisualDescendants().OfType<ToggleSwitch>().ElementAt(1);
            // A point 20 px into the switch, halfway down, is turned into window coordinates so
            // the press lands on the switch itself.
            var point = keepInTray.TranslatePoint(new Point(20, keepInTray.Bounds.Height / 2), window)!.Value;
            // Pressing and releasing through the window's input path flips the switch as a real
            // click does.
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            // The remove command acts on SelectedPluginFolder, so it is set first.
            viewModel.SelectedPluginFolder = "/plugins/a";
            viewModel.RemovePluginFolderCommand.Execute(null);

            // The file is read straight from disk, so both changes must already be saved when the
            // command returns.
            var saved = JsonDocument.Parse(File.ReadAllText(settingsFile)).RootElement;
            Assert.True(saved.GetProperty("KeepInTray").GetBoolean());
            // "/plugins/a" is gone and only "/plugins/b" is left.
            Assert.Equal(["/plugins/b"], saved.GetProperty("PluginFolders").EnumerateArray().Select(f => f.GetString()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }
}
