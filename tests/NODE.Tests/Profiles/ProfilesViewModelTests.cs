/*
 * Drives ProfilesViewModel, resolved from the program's services with a temporary database,
 * against one stored plugin and its built-in profile. It covers three flows: putting a parameter
 * on a knob and saving, switching profiles, and exporting to JSON. DefaultProfileChangedEvent is
 * recorded in _defaultChanges, so a test can see which profiles were passed on as default and how
 * often. Work the view model finishes in the background is awaited by polling with Until. Export
 * runs inside SaveDialogPicks, which swaps in a desktop lifetime and a save picker that returns a
 * fixed file, then puts both back.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Desktop;
using NODE.Desktop.ViewModels;
using NODE.Desktop.Views;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Profiles;

public class ProfilesViewModelTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("node-profiles-").FullName;
    private readonly ISqliteNodeDatabaseService _database;
    private readonly ProfilesViewModel _profiles;
    /// <summary>
    /// Holds every profile passed on as default, in order, for the assertions on count and order.
    /// </summary>
    private readonly List<Profile> _defaultChanges = new();

    public ProfilesViewModelTests()
    {
        var services = Program.ConfigureServices(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(_folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(_folder, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
        }).Build());
        _database = services.GetRequiredService<ISqliteNodeDatabaseService>();
        _profiles = services.GetRequiredService<ProfilesViewModel>();
        // Subscribed in the constructor, before any test step runs, so every change is recorded.
        _profiles.DefaultProfileChangedEvent += (s, profile) => _defaultChanges.Add(profile);
    }

    /// <summary>
    /// A scanned plug-in as the scanner stores it: a stepped and a continuous parameter, and the
    /// built-in default profile with the stepped one on the first knob.
    /// </summary>
    private async Task<Profile> StorePluginWithItsDefaultProfile()
    {
        // Wave has 4 steps and is discrete, while Cutoff has 0 steps and is continuous. That
        // difference decides which control types the knob offers below.
        var wave = new Parameter { Index = 0, Name = "Wave", Steps = 4, Automatable = true, Discrete = true, UniqueId = "1" };
        var cutoff = new Parameter { Index = 1, Name = "Cutoff", Steps = 0, Automatable = true, UniqueId = "2" };
        var plugin = new Plugin { Name = "Stub Synth", Vendor = "Stub Audio", Version = "2.0.1", Format = PluginFormat.VST3, Path = "/plugins/StubSynth.vst3" };
        plugin.Parameters = [wave, cutoff];
        plugin.Profiles = [new Profile
        {
            Name = "Default", IsDefault = true, ProfileType = ProfileType.RAW,
            ProfilePages = [new ProfilePage { PageName = "Page 1", ParameterMappings = [new ParameterMapping { Parameter = wave, DeviceIndex = 0, ControlType = ControlType.Knob, ControlBehaviorType = ControlBehaviorType.Discrete, Steps = 4 }] }],
        }];
        await _database.CreatePluginAsync(plugin);
        // The profile is read back as the stored default, so its PluginId and ids are filled in.
        return (await _database.GetDefaultProfileForPlugin(plugin.Id))!;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times every 25 ms (5 s), then asserts the condition, so a timeout fails
        // the test instead of hanging it.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task AParameterPutOnAKnobIsSavedAsTheDefaultUserProfile()
    {
        var builtIn = await StorePluginWithItsDefaultProfile();
        // The view is shown so that the ListBox bound to FilteredParameters exists, and Cutoff is
        // picked through it.
        var window = new Window { Content = new ProfilesView { DataContext = _profiles } };
        window.Show();
        await _profiles.SetFromProfile(builtIn);

        // Tapping the second knob selects it; picking Cutoff in the parameter list puts it there.
        var page = _profiles.SelectedPage = _profiles.PagesModels[0];
        // TopRowKnobs[1] is the second knob, stored below as DeviceIndex 1.
        page.SelectedParameterVM = page.TopRowKnobs[1];
        // Called once after the knob is selected and again after the list pick, as the view would
        // call it.
        page.ParameterSelected(true);
        var parameterList = window.GetVisualDescendants().OfType<ListBox>().First(l => l.ItemsSource == _profiles.FilteredParameters);
        parameterList.SelectedItem = _profiles.FilteredParameters.Single(p => p.Name == "Cutoff");
        page.ParameterSelected(true);
        // Cutoff is continuous, so the continuous knob types are offered.
        Assert.True(_profiles.ShowContinuousKnobControlTypes);
        // The bound flag is set and its command run, the two things a click on the toggle does.
        // The stored behaviour becomes Pan.
        _profiles.ControlTogglePanChecked = true;
        _profiles.ControlTogglePanClickedCommand.Execute(null);

        // Saving while the built-in profile is loaded leaves a user profile stored for the plugin,
        // as read back next.
        await ((IAsyncRelayCommand)_profiles.SaveCommand).ExecuteAsync(null);

        var userProfile = await _database.GetUserProfileForPlugin(builtIn.PluginId);
        Assert.NotNull(userProfile);
        // Switching to the new profile and raising the event finish in the background, hence the
        // wait.
        await Until(() => _profiles.CurrentProfile.Id == userProfile.Id && _defaultChanges.LastOrDefault()?.Id == userProfile.Id);
        Assert.Equal(userProfile.Id, (await _database.GetDefaultProfileForPlugin(builtIn.PluginId))!.Id);
        // The new profile is loaded and sent on as the default once, not a second time through ProfileChanged.
        Assert.Equal([userProfile.Id], _defaultChanges.Select(p => p.Id));
        Assert.Contains(_profiles.Profiles, p => p.Id == userProfile.Id);
        // DeviceIndex 1 is the second knob tapped above.
        var mapping = (await _database.GetProfileById(userProfile.Id))!.ProfilePages.Single().ParameterMappings.Single(m => m.DeviceIndex == 1);
        Assert.Equal(("Cutoff", ControlType.Knob, ControlBehaviorType.Pan), (mapping.Parameter.Name, mapping.ControlType, mapping.ControlBehaviorType));

        // Saving the user profile again updates it in place and leaves it the default.
        await ((IAsyncRelayCommand)_profiles.SaveCommand).ExecuteAsync(null);
        // The second save must not move the default away from the user profile.
        Assert.Equal(userProfile.Id, (await _database.GetDefaultProfileForPlugin(builtIn.PluginId))!.Id);
    }

    [AvaloniaFact]
    public async Task SwitchingProfileLoadsItAndMakesItTheDefault()
    {
        var builtIn = await StorePluginWithItsDefaultProfile();
        var mine = new Profile { PluginId = builtIn.PluginId, Name = "User profile", IsUserProfile = true, ProfileType = ProfileType.USER, ProfilePages = [new ProfilePage { PageName = "Mine" }] };
        await _database.CreateProfileAsync(mine);
        await _profiles.SetFromProfile(builtIn);

        // Setting SelectedProfile alone loads the profile and makes it the default, with no save.
        _profiles.SelectedProfile = _profiles.Profiles.Single(p => p.Id == mine.Id);

        await Until(() => _defaultChanges.LastOrDefault()?.Id == mine.Id);
        // The pages now come from mine's single "Mine" page.
        Assert.Equal("Mine", _profiles.PagesModels.Single().PageName);
        Assert.Equal(mine.Id, (await _database.GetDefaultProfileForPlugin(builtIn.PluginId))!.Id);
    }

    [AvaloniaFact]
    public async Task ExportWritesTheProfileToTheFileTheSaveDialogGives()
    {
        var builtIn = await StorePluginWithItsDefaultProfile();
        await _profiles.SetFromProfile(builtIn);
        var file = Path.Combine(_folder, "exported.json");

        // The desktop main window and the fixed save picker exist only within this block.
        using (SaveDialogPicks(file))
        {
            await ((IAsyncRelayCommand)_profiles.ExportProfileCommand).ExecuteAsync(null);
        }

        var exported = JsonSerializer.Deserialize<ExportedProfile>(File.ReadAllText(file))!;
        Assert.Equal(("Stub Synth", "Stub Audio", "Default"), (exported.PluginName, exported.PluginVendor, exported.ProfileName));
        var mapping = exported.Pages.Single().ParameterMappings.Single();
        // The mapping keeps the built-in profile's values: Wave, UniqueId "1", knob 0 and the
        // Discrete behaviour.
        Assert.Equal(("Wave", "1", 0, ControlBehaviorType.Discrete), (mapping.ParameterName, mapping.ParameterUniqueId, mapping.DeviceIndex, mapping.ControlBehaviorType));
    }

    /// <summary>
    /// Until the returned scope ends, the program runs with a desktop main window whose save dialog
    /// picks the given file. The headless platform has neither, and Avalonia lets neither be set
    /// from outside (the lifetime is fixed after start-up, the locator hidden at compile time), so
    /// both are set by name.
    /// </summary>
    private static IDisposable SaveDialogPicks(string file)
    {
        var locator = typeof(AvaloniaLocator);
        // A locator scope is entered first, and disposing it in Restore drops the binding made
        // inside it.
        var scope = (IDisposable)locator.GetMethod("EnterScope")!.Invoke(null, null)!;
        // Binds IStorageProviderFactory to a SaveDialog for the chosen file, so a storage provider
        // is created through it.
        var registration = locator.GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory))
            .Invoke(locator.GetProperty("CurrentMutable")!.GetValue(null), null)!;
        registration.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(SaveDialog)).Invoke(registration, [new SaveDialog(file)]);

        // The headless lifetime is saved in headless and put back by Restore.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var headless = lifetime.GetValue(Application.Current);
        var mainWindow = new Window();
        mainWindow.Show();
        // The new lifetime's MainWindow is a shown, empty window, where code looking for the
        // desktop main window finds it.
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = mainWindow });
        // Restore undoes the steps in reverse: the lifetime goes back, the window closes, and the
        // locator scope ends.
        return new Restore(() =>
        {
            lifetime.SetValue(Application.Current, headless);
            mainWindow.Close();
            scope.Dispose();
        });
    }

    /// <summary>
    /// Runs the given callback when disposed.
    /// </summary>
    private class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    private class SaveDialog(string file) : IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel topLevel)
        {
            // DispatchProxy.Create builds an IStorageProvider whose every call goes to
            // Picked.Invoke. The cast through object reaches the Picked instance so its Path can
            // be set.
            var provider = DispatchProxy.Create<IStorageProvider, Picked>();
            ((Picked)(object)provider).Path = new Uri(file);
            return provider;
        }
    }

    /// <summary>
    /// One proxy class serves as both the storage provider and the picked file. SaveFilePickerAsync
    /// returns a second proxy, an IStorageFile with the same Path, and that file's Path getter
    /// returns the URI. Any other member throws NotSupportedException naming that member.
    /// </summary>
    public class Picked : DispatchProxy
    {
        public Uri Path = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case nameof(IStorageProvider.SaveFilePickerAsync):
                    var picked = DispatchProxy.Create<IStorageFile, Picked>();
                    ((Picked)(object)picked).Path = Path;
                    return Task.FromResult<IStorageFile?>(picked);
                // A property getter reaches Invoke under its accessor name, "get_Path".
                case "get_" + nameof(IStorageFile.Path):
                    return Path;
                default:
                    throw new NotSupportedException(method.Name);
            }
        }
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
