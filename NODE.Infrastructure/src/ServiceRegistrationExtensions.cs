/*
 * Registers the application's services in a dependency injection container from configuration. Two
 * database settings are turned into SQLite connection strings, which feed singleton DbContext
 * factories and scoped database services. The four web clients share one base URL from the API
 * settings. Most other services are singletons, so one instance is shared for the container's
 * lifetime. The method returns the same collection so calls can be chained.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NODE.Core.Models;
using NODE.Data;
using NODE.Infrastructure.DAWCommunication.Protocols;
using NODE.Infrastructure.Factories;
using NODE.Infrastructure.Helpers;
using NODE.Infrastructure.Services;

namespace NODE.Infrastructure;

public static class ServiceRegistrationExtensions
{
    public static IServiceCollection AddNodeServices(this IServiceCollection services, IConfiguration configuration)
    {
        // GetSection(...).Value is null when the key is absent, so both values are nullable before
        // the helper converts them.
        string? nodeDatabaseSection = configuration.GetSection("Databases:NodeDatabase").Value;
        string? scannerDatabaseSection = configuration.GetSection("Databases:ScannerDatabase").Value;
        string nodeDatabasePath = DataLocationHelpers.GetSqliteConnectionString(nodeDatabaseSection);
        string scannerDatabasePath = DataLocationHelpers.GetSqliteConnectionString(scannerDatabaseSection);


        // This runs before any context is resolved, because registration only stores the options
        // lambdas and they take effect when a context is created.
        DataLocationHelpers.CreateWorkingDirectory();
        services.AddDbContextFactory<NodeDbContext>(options => options.UseSqlite(nodeDatabasePath),
                                                    ServiceLifetime.Singleton);
        services.AddDbContextFactory<ScannerDbContext>(options => options.UseSqlite(scannerDatabasePath),
                                                       ServiceLifetime.Singleton);
        // Resolves NodeDbContext directly rather than through the factory; AddDbContextFactory
        // registers the context itself as well.
        services.AddScoped<INodeDbContext>(provider => provider.GetService<NodeDbContext>());
        // Scoped registrations give one instance per scope, unlike the singleton factories
        // registered above.
        services.AddScoped<ISqliteNodeDatabaseService, SqliteNodeDatabaseService>();
        services.AddScoped<IScannerDatabaseService, ScannerDatabaseService>();


        // Register HttpClients for the web services
        string? webAPIBaseUrl = configuration.GetSection("ApiSettings:WebAPI").Value;
        // The Uri is built when each typed client is created, not here, so a missing
        // ApiSettings:WebAPI value throws ArgumentNullException at that point.
        services.AddHttpClient<IWebAuthenticationService, WebAuthenticationService>(client => {client.BaseAddress = new Uri(webAPIBaseUrl); });
        services.AddHttpClient<IWebPluginsService, WebPluginsService>(client      => { client.BaseAddress = new Uri(webAPIBaseUrl); });
        services.AddHttpClient<IWebProfilesService, WebProfilesService>(client    => { client.BaseAddress = new Uri(webAPIBaseUrl); });
        services.AddHttpClient<IWebImageService, WebImageService>(client          => { client.BaseAddress = new Uri(webAPIBaseUrl); }) ;

        // Add Services
        services.AddSingleton(configuration);
        // The factory ignores the service provider and always builds the logger with the log file
        // path and debug mode off.
        services.AddSingleton<ILoggerService, LoggerService>(ILoggerService => new LoggerService(AppDataHelper.GetLogFile(), isDebugMode: false));
        services.AddSingleton<MainLoopService>();
        services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IDeviceCommunicationService, GarrotiaCommunicationService>();
        services.AddSingleton<IMappingService, MappingService>();
        services.AddSingleton<IPluginProfileService, PluginProfileService>();
        services.AddSingleton<PluginCacheService>();
        services.AddSingleton<ProfileCacheService>();
        services.AddSingleton<PluginScannerService>();
        services.AddSingleton<AppVersionInfoService>();
        services.AddSingleton<ICloudSyncService, CloudSyncService>();
        services.AddSingleton<IConfigurationFileCreatorService, ConfigurationFileCreatorService>();

        // DAW services
        services.AddSingleton<DawStateService>();
        services.AddSingleton<IDawContext, DawContext>();
        services.AddSingleton<DawServiceFactory>();
        // Two implementations share IDawService, so resolving IDawService alone returns the last
        // one, CubaseService, while IEnumerable<IDawService> returns both in registration order.
        services.AddSingleton<IDawService, AbletonService>();
        services.AddSingleton<IDawService, CubaseService>();

        // DAW communication
        services.AddSingleton<ICommunication<OSCAddress>, OSCCommunication>();
        // Each communication channel is keyed by its address type through the generic
        // ICommunication interface, so OSC and MIDI sysex resolve separately.
        services.AddSingleton<ICommunication<MidiSysexAddress>, MidiCommunication>();

        // DAW assistance services
        services.AddSingleton<AbletonAssistanceService>();


        // Register core model implementations for DI
        services.AddScoped<IParameterMapping, ParameterMapping>();

        // Register the factory
        services.AddSingleton<PluginCreationStrategyFactory>();

        return services;
    }
}
