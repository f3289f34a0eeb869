using Avalonia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Desktop.ViewModels;
using NODE.Infrastructure;
using NODE.Services;
using System;
using System.Threading;

namespace NODE.Desktop;

public static class Program
{
    /// <summary>
    /// Set by ConfigureServices; App and the views resolve their services from it.
    /// </summary>
    public static IServiceProvider ServiceProvider { get; private set; }

    /// <summary>
    /// True in a second start: App then shows AlreadyRunningWindow alone and builds no services.
    /// </summary>
    public static bool IsAlreadyRunning { get; private set; }

    /// <summary>
    /// Held for the whole run; another start that cannot take it knows N.O.D.E is running.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    public static void Main(string[] args)
    {
        // Native libraries (rtmidi) are resolved from beside the program before any service calls them.
        NativeDllLoader.EnsureInitialized();
        _singleInstanceMutex = new Mutex(true, "NODE.Desktop.SingleInstance", out bool createdNew);
        IsAlreadyRunning = !createdNew;

        if (!IsAlreadyRunning)
        {
            ConfigureServices();
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        if (!IsAlreadyRunning)
        {
            _singleInstanceMutex.ReleaseMutex();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    /// <summary>
    /// Reads appsettings.json beside the executable (NODE_-prefixed environment variables override
    /// its values, e.g. NODE_GarrotiaDeviceAddress), registers the program's services and view
    /// models and sets ServiceProvider. Tests call this too.
    /// </summary>
    public static IServiceProvider ConfigureServices(IConfiguration? configuration = null)
    {
        configuration ??= new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddEnvironmentVariables("NODE_")
            .Build();

        var services = new ServiceCollection();
        services.AddNodeServices(configuration);

        // Singletons, so the Frontpage and the Profiles tab share one ProfilesViewModel.
        services.AddSingleton<FileDialogService>();
        services.AddSingleton<ProfilesViewModel>();
        services.AddSingleton<FrontpageViewModel>();
        services.AddSingleton<PluginsViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<LoginWindowViewModel>();
        services.AddSingleton<ChangelogViewModel>();
        services.AddSingleton<MainWindowViewModel>();

        ServiceProvider = services.BuildServiceProvider();
        return ServiceProvider;
    }
}
