/*
 * Opens the real MainWindow headlessly, wired by the program's own ConfigureServices, with its
 * databases in a temporary folder. It checks the titles of the four tabs and that the help icon
 * shows the selected tab's help text. The provider is kept in _services so Dispose can release the
 * DAW link that the main window's services opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Desktop;
using NODE.Desktop.Helpers;
using NODE.Desktop.ViewModels;
using NODE.Desktop.Views;
using NODE.Desktop.Views.Controls;
using NODE.Infrastructure.DAWCommunication.Protocols;

namespace NODE.Tests.Desktop;

public class MainWindowTests : IDisposable
{
    private IServiceProvider? _services;

    private MainWindow OpenMainWindow()
    {
        // A new folder for each window keeps each test's databases apart.
        var folder = Directory.CreateTempSubdirectory("node-desktop-").FullName;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(folder, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
        }).Build();
        // Assigned to _services as well, so Dispose reaches this same provider.
        var services = _services = Program.ConfigureServices(configuration);
        var window = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        // Show attaches the window to the headless platform, so its visual tree exists for the
        // queries below.
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void MainWindowOpensWithItsFourTabs()
    {
        var window = OpenMainWindow();

        // Single also asserts that the window holds exactly one TabControl.
        var tabs = window.GetVisualDescendants().OfType<TabControl>().Single();
        Assert.Equal(["Frontpage", "Profiles", "Plugins", "Settings"],
            tabs.Items.Cast<TabViewModelBase>().Select(t => t.Title));
    }

    [AvaloniaFact]
    public void HelpButtonShowsTheHelpOfTheSelectedTab()
    {
        var window = OpenMainWindow();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        var help = window.GetVisualDescendants().OfType<HelpIconControl>().Single();
        var helpText = window.FindControl<TextBlock>("HelpTextBlock")!;
        // The order follows the tab order checked in the test above, so setting SelectedTabIndex
        // to tab must show expected[tab].
        string[] expected = [HelpText.FrontPageWindowHelpText, HelpText.ProfilesHelpText, HelpText.PluginsHelpText, HelpText.SettingsHelpText];

        for (var tab = 0; tab < expected.Length; tab++)
        {
            viewModel.SelectedTabIndex = tab;
            // Queued UI work runs here, so the new tab is in place before the icon is pressed.
            Dispatcher.UIThread.RunJobs();
            // Raised on the icon itself: a notification (another test's service graph may hold the
            // DAW port) can lie over it.
            help.RaiseEvent(new PointerPressedEventArgs(help, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window,
                default, 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
            // The press opened the help, and its text must be the selected tab's.
            Assert.Equal(expected[tab], helpText.Text);
            // Hiding the attached flyout and running the queued jobs brings the window back to its
            // starting state before the next tab is tried.
            FlyoutBase.GetAttachedFlyout(help)!.Hide();
            Dispatcher.UIThread.RunJobs();
        }
    }

    // The main loop opened the Ableton link, whose UDP port the Ableton tests need.
    public void Dispose() => (_services?.GetService<ICommunication<OSCAddress>>() as IDisposable)?.Dispose();
}
