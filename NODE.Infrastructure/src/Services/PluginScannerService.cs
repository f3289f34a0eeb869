/*
 * Finds plugin files on disk, runs a pool of external scanner processes over them and turns their
 * results into plugin records in the profiles database. StartScannerLoop launches four background
 * loops: ScanAsync keeps the scanner database's job list in step with the disk and starts
 * processes for idle slots, RunScannerCommunication accepts the processes' loopback TCP
 * connections, UpdateScanTextAsync pushes footer text, and ProcessScanQueueAsync writes queued
 * results. Scanner messages hand out one job at a time per slot and place successes and failures
 * on two queues, which are written in order and then wake the main loop. Slot state lives in three
 * dictionaries keyed by scanner index, and two static semaphores serialize access to each
 * database.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NODE.Core.Models;
using NODE.Data;
using System.Diagnostics;
using ImageMagick;
using SkiaSharp;
using Newtonsoft.Json;
using NODE.Infrastructure.Helpers;
using NODE.Core.Models.PluginScan;
using NODE.Core.Enums;
using NODE.Core.Helpers;
using System.IO;

namespace NODE.Infrastructure.Services;

public partial class PluginScannerService : IDisposable 
{
    private readonly ILoggerService _logger;
    private readonly string _loggerPrefix = "SCANNER";
    private readonly IWebPluginsService _webPluginsService;
    private readonly IWebImageService _webImageService;
    private readonly IWebProfilesService _webProfilesService;
    private readonly ISqliteNodeDatabaseService _profilesDatabaseService;
    /// <summary>
    /// Shared progress state and counters. The network handlers, process Exited handlers, hang
    /// handling and rescan methods change them; HandleScanCompletion and UpdateTextOnUI read them.
    /// </summary>
    private readonly NODE.Core.Models.PluginScan.ScanState _scanState = new NODE.Core.Models.PluginScan.ScanState();
    /// <summary>
    /// Folders searched for plugin files, loaded from settings once at construction.
    /// SetPluginLocation and RemovePluginLocation change this list in memory only, and the change
    /// takes effect on the next GetPluginPaths run.
    /// </summary>
    private List<string> VST3pluginLocations = new List<string>();
    private readonly ISettingsService _settingsService;
    private readonly IScannerDatabaseService _scannerDatabaseService;
    private readonly NODE.Infrastructure.Helpers.IFileSystemHelper _fileSystemHelper;
    private readonly BackgroundImageGeneratorService _backgroundImageGeneratorService;
    public readonly ConcurrentBag<PluginFile> pluginFiles;
    /// <summary>
    /// Token for ScanAsync, UpdateScanTextAsync and the per-listener accept loops.
    /// ProcessScanQueueAsync waits on _parseScannerCancellationTokenSource instead; StopScanning
    /// cancels both.
    /// </summary>
    private readonly CancellationTokenSource _scannerTaskCancellationTokenSource;
    private readonly CancellationTokenSource _parseScannerCancellationTokenSource;
    /// <summary>
    /// Successful results waiting for ProcessScanAsync, filled by ParsePluginScanDataFromScanner.
    /// HandleHangingJob also checks it, so a job whose result is still waiting to be written is not
    /// timed out.
    /// </summary>
    private ConcurrentQueue<PluginScanData> scannedPluginsQueue = new ConcurrentQueue<PluginScanData>();
    /// <summary>
    /// Failed results waiting for ProcessFailedScanAsync, filled by the ERROR handler, the process
    /// Exited handler and the hanging-job handlers.
    /// </summary>
    private ConcurrentQueue<PluginScanData> failedPluginsQueue = new ConcurrentQueue<PluginScanData>();
    /// <summary>
    /// One source per scanner slot, appended by InitializeScanners; StopScanning and RescanPlugins
    /// cancel them and Dispose disposes them.
    /// </summary>
    private List<CancellationTokenSource> scannerCancellationTokenSources;
    /// <summary>
    /// Token for the wait in CreateScreenshot; StopScanning cancels it.
    /// </summary>
    private CancellationTokenSource screenshotCancellationTokenSource;
    /// <summary>
    /// Starts at zero. TriggerScanCheck releases it so DelayBasedOnState returns before its timeout
    /// when there is new work or a finished result.
    /// </summary>
    private readonly SemaphoreSlim _workAvailableSignal = new SemaphoreSlim(0);
    /// <summary>
    /// Wakes UpdateScanTextAsync; released through TriggerUIUpdate.
    /// </summary>
    private readonly SemaphoreSlim _uiUpdateSignal = new SemaphoreSlim(0);
    /// <summary>
    /// Wakes ProcessScanQueueAsync; released through TriggerQueueProcessing after something is
    /// enqueued.
    /// </summary>
    private readonly SemaphoreSlim _queueProcessingSignal = new SemaphoreSlim(0);
    /// <summary>
    /// Job each scanner slot is working on, keyed by scanner index; null marks an idle slot.
    /// Message handlers look the job up by the identity in each message, and the hang check
    /// compares against it.
    /// </summary>
    private readonly ConcurrentDictionary<int, PluginScanJob> currentScanJobs;
    /// <summary>
    /// Process per slot, null until StartScanner first runs for that index. An exited process stays
    /// in its slot until the next StartScanner replaces it.
    /// </summary>
    private readonly ConcurrentDictionary<int, Process> scannerProcesses;
    /// <summary>
    /// Session id per slot: a new Guid for each StartScanner, and Guid.Empty once the process has
    /// exited or failed to start. Jobs are stamped with it when sent, so a job whose session no
    /// longer runs can be told apart from a live one.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> scannerSessions;
    /// <summary>
    /// Set by UpdateTextOnUI from the state. While true the footer loop refreshes every 500 ms;
    /// otherwise it waits until signalled. Volatile because it is written and read on different
    /// tasks.
    /// </summary>
    private volatile bool _isScanning = false;
    /// <summary>
    /// Port of listener i stored at index i by RunScannerCommunication. StartScanner for slot i
    /// passes scannerPorts[i], so the entry has to exist before that slot is started.
    /// </summary>
    private List<int> scannerPorts = new();
    /// <summary>
    /// Identities that have sent READY; an identity is added once however often it repeats READY.
    /// </summary>
    private List<int> registredIdentities = new();
    private List<TcpListener> listeners;
    /// <summary>
    /// Set when the first completion is handled, so the completion log line and InitialScanningDone
    /// happen once; IsInitialScanningRunning reads it.
    /// </summary>
    private volatile bool _scanCompletionHandled = false;
    /// <summary>
    /// Number of trailing dots in the footer, cycling through 0, 1, 2 and 3.
    /// </summary>
    private int _dots = 0;
    /// <summary>
    /// Last footer text sent, used to suppress repeats.
    /// </summary>
    private string _lastFooterMessage = "";
    /// <summary>
    /// File-name prefixes treated as bundles before a scanner reports one: matching jobs get five
    /// times the hang timeout, and GetPluginPaths orders matching files after the others.
    /// </summary>
    private List<string> knownBundles = new List<string> { "WaveShell" };
    /// <summary>
    /// Current screenshot run; a new CreateScreenshot kills a still-running one first.
    /// </summary>
    private Process _screenshotProcess;
    private const int MAX_MESSAGE_LENGTH = 10000000;
    private const int NETWORK_CHUNK_SIZE = 8192;
    private readonly AbletonAssistanceService _abletonAssistanceService;
    /// <summary>
    /// Background ids up to this value are the shared defaults. LoadAndParseScreenshot never
    /// overwrites them and gives the plugin its own background row instead.
    /// </summary>
    private const int NUMBER_OF_DEFAULT_BACKGROUND_IMAGES = 3;
    /// <summary>
    /// Longest side, in pixels, that a stored screenshot may have.
    /// </summary>
    private const int MAX_SCREENSHOT_DIMENSION = 1200;
    /// <summary>
    /// Audio Unit entries are keyed by this prefix instead of a file path, so file-existence checks
    /// skip them and compare them against the current AU list.
    /// </summary>
    private const string AU_PREFIX = "audiounit://";
    /// <summary>
    /// Static, so every instance shares one lock per database. Each user waits, works and releases
    /// in a finally block; SemaphoreSlim is not reentrant, so code already holding it must not wait
    /// on it again.
    /// </summary>
    private static readonly SemaphoreSlim profilesDbSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// The same for the scanner database. It also keeps job status reads and writes apart from
    /// PopNextPluginToScan, so a job is not handed out while its status is being rewritten.
    /// </summary>
    private static readonly SemaphoreSlim scannerDbSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Raised on the first main-loop pass when the scanner database reports no plugins.
    /// </summary>
    public event EventHandler InitialScanningStarted;
    /// <summary>
    /// Raised once, when the first completed scan is detected.
    /// </summary>
    public event EventHandler InitialScanningDone;
    /// <summary>
    /// Carries the footer text for the UI.
    /// </summary>
    public event EventHandler<string> PluginScanTextUpdated;
    /// <summary>
    /// Relays CloudActivity from the three web services given to the constructor.
    /// </summary>
    public event EventHandler CloudActivity;
    /// <summary>
    /// Raised after each ProcessScanAsync that reaches its end, including one that recorded a
    /// database error.
    /// </summary>
    public event EventHandler PluginAddedToDatabase;
    /// <summary>
    /// Raised after a screenshot run; the flag is true only when the plugin's own background was
    /// updated in place.
    /// </summary>
    public event EventHandler<(Plugin Plugin, bool isVisible)> PluginDataUpdated;
    /// <summary>
    /// Colors written onto every plugin created or overwritten by ProcessScanAsync;
    /// LoadAndParseScreenshot later replaces them with colors taken from the screenshot.
    /// </summary>
    private uint defaultPrimaryColor = 0x561DDB;
    private uint defaultSecondaryColor = 0xD1B82C;
    private bool _disposed = false;

    /// <summary>
    /// Stores the services, forwards each web service's CloudActivity to this class's event and
    /// builds the first file list. The scan loops are not started here; StartScannerLoop does that.
    /// </summary>
    public PluginScannerService(
        ILoggerService loggerService,
        IWebPluginsService webPluginsService,
        IWebImageService webImageService,
        IWebProfilesService webProfilesService,
        ISqliteNodeDatabaseService profilesDatabaseService,
        ISettingsService settingsService,
        IScannerDatabaseService scannerDatabaseService,
        NODE.Infrastructure.Helpers.IFileSystemHelper fileSystemHelper,
        AbletonAssistanceService abletonAssistanceService)
    {
        _logger = loggerService;
        _webPluginsService = webPluginsService;

        _webPluginsService.CloudActivity += (sender, e) =>
        {
            CloudActivity?.Invoke(this, EventArgs.Empty);
        };

        _webProfilesService = webProfilesService;

        _webProfilesService.CloudActivity += (sender, e) =>
        {
            CloudActivity?.Invoke(this, EventArgs.Empty);
        };

        _webImageService = webImageService;
        _webImageService.CloudActivity += (sender, e) =>
        {
            CloudActivity?.Invoke(this, EventArgs.Empty);
        };

        _profilesDatabaseService = profilesDatabaseService;
        _settingsService = settingsService;
        _fileSystemHelper = fileSystemHelper;
        // Read once here; later edits go through SetPluginLocation and RemovePluginLocation.
        VST3pluginLocations = _settingsService.GetVST3PluginLocations();
        _scannerDatabaseService = scannerDatabaseService;
        _backgroundImageGeneratorService = new BackgroundImageGeneratorService();
        pluginFiles = new ConcurrentBag<PluginFile>();
        _scannerTaskCancellationTokenSource = new CancellationTokenSource();
        _parseScannerCancellationTokenSource = new CancellationTokenSource();
        scannerCancellationTokenSources = new List<CancellationTokenSource>();
        screenshotCancellationTokenSource = new CancellationTokenSource();
        _abletonAssistanceService = abletonAssistanceService;
        currentScanJobs = new ConcurrentDictionary<int, PluginScanJob>();
        scannerProcesses = new ConcurrentDictionary<int, Process>();
        scannerSessions = new ConcurrentDictionary<int, Guid>();
        // Not awaited, so the AU listing on macOS may still be running when the constructor
        // returns; GetPluginPaths logs its own errors, so none escape through the dropped task.
        GetPluginPaths();
    }

    /// <summary>
    /// Runs the same shutdown as Dispose if the instance was never disposed; after an explicit
    /// Dispose it returns at once because _disposed is set.
    /// </summary>
    ~PluginScannerService()
    {
        Dispose();
    }

    /// <summary>
    /// Reads the slot count, loads the counters from the scanner database and starts the four loops
    /// without awaiting them, so the call returns once the counts are loaded.
    /// RunScannerCommunication binds the ports that StartScanner reads from scannerPorts, while
    /// ScanAsync runs InitializeScanners and PerformInitialSetup before it starts any process.
    /// </summary>
    public async Task StartScannerLoop()
    {
        Settings settings = _settingsService.LoadPreferences();
        int parallelProcessesCount = settings.ParallelScannerProcesses;

        for (int i = 0; i < parallelProcessesCount; i++)
        {
            scannerSessions[i] = Guid.Empty;
        }

        _scanState.State = ScannerState.Scanning;
        _scanState.ScannedCount = await _scannerDatabaseService.GetNumberOfSucceededScans();
        _scanState.FailedCount = await _scannerDatabaseService.GetNumberOfFailedScans();

        _logger.Log("Scanner started", _loggerPrefix);
        _ = Task.Run(() => ScanAsync());
        _ = Task.Run(() => RunScannerCommunication(_scannerTaskCancellationTokenSource, parallelProcessesCount));
        _ = Task.Run(() => UpdateScanTextAsync());
        _ = Task.Run(() => ProcessScanQueueAsync());
    }

    /// <summary>
    /// Main loop. Settings are read once, so a change to the process count or the timeout applies
    /// only to a new loop. Each pass refreshes and compares versions, makes sure every file has a
    /// job, times out stuck jobs, then either starts processes for queued work or tests for
    /// completion, and finally sleeps until the next pass or a signal.
    /// </summary>
    public async Task ScanAsync()
    {
        Settings settings = _settingsService.LoadPreferences();
        int parallelProcessesCount = settings.ParallelScannerProcesses;
        DateTime scanStartTime = DateTime.UtcNow;
        await InitializeScanners(parallelProcessesCount);

        bool initialRun = true;

        while (!_scannerTaskCancellationTokenSource.Token.IsCancellationRequested)
        {
            // Cleanup of removed and duplicate plugins and the reset of jobs left in Scanning run
            // only on the first pass, before any scanner process has been started by this loop.
            if (initialRun)
            {
                await PerformInitialSetup(scanStartTime);
                initialRun = false;
            }

            // Order matters: the version check also refreshes pluginFiles, PrepareScanJobs then
            // adds jobs for new files, and the hang check can put jobs back to Queued before they
            // are counted below.
            await CheckForPluginVersionChanges();
            await PrepareScanJobs();
            await CheckForHangingJobs(settings.PluginScannerTimeout);

            int jobsReadyToBeProcessed = await GetJobsReadyCount();

            // A positive count only starts processes in idle slots; running scanners pull further
            // jobs themselves through READY, PLUGIN_DONE and ERROR messages.
            if (jobsReadyToBeProcessed > 0)
            {
                await StartScannersForAvailableJobs(parallelProcessesCount, jobsReadyToBeProcessed);
            }
            else
            {
                // Called on every pass without queued jobs, also while scanners are still
                // finishing their last job; it declares completion only when all its conditions
                // hold.
                await HandleScanCompletion(scanStartTime);
            }

            await DelayBasedOnState(jobsReadyToBeProcessed);
        }

        _logger.Log("Scanner stopped", _loggerPrefix);
    }

    /// <summary>
    /// Creates slots 0 to n-1 in the three dictionaries. TryAdd keeps entries that already exist if
    /// this runs again, while a new CancellationTokenSource is appended every time.
    /// </summary>
    private async Task InitializeScanners(int parallelProcessesCount)
    {
        for (int i = 0; i < parallelProcessesCount; i++)
        {
            scannerSessions[i] = Guid.Empty;
            currentScanJobs.TryAdd(i, null);
            scannerProcesses.TryAdd(i, null);
            scannerCancellationTokenSources.Add(new CancellationTokenSource());
        }

        _scanState.State = ScannerState.Scanning;
        _scanState.ScannedCount = await _scannerDatabaseService.GetNumberOfSucceededScans();
        _scanState.FailedCount = await _scannerDatabaseService.GetNumberOfFailedScans();

        _logger.Log("Scanner started", _loggerPrefix);
    }

    /// <summary>
    /// A plugin count of zero in the scanner database is taken as a first run:
    /// InitialScanningStarted is raised and default backgrounds are created if there are none yet.
    /// </summary>
    private async Task PerformInitialSetup(DateTime scanStartTime)
    {
        int pluginCountInDatabase = await GetPluginCountSafely();

        if (pluginCountInDatabase == 0)
        {
            InitialScanningStarted?.Invoke(this, EventArgs.Empty);
            await CreateDefaultBackgroundsIfNeeded();
        }

        // Runs after background setup and before any scanner starts, so jobs left in Scanning by a
        // previous run are requeued without touching live work.
        await CleanupRemovedPlugins();
        await RemoveDuplicatePluginEntries();
        await ResetHangingJobsFromPreviousSessions();
    }

    private async Task CreateDefaultBackgroundsIfNeeded()
    {
        // Skipped entirely once any background image exists.
        if (await _profilesDatabaseService.GetNumberOfBackgroundImages() > 0) return;

        // The three images are saved one after another; the first failure stops the rest, and
        // images saved before it stay.
        try
        {
            await CreateDefaultBackground("DefaultBackground.jpg");
            await CreateDefaultBackground("GarrotiaDefaultBackground.png");
            await CreateDefaultBackground("AbletonDefaultBackground.png");
        }
        catch (Exception ex)
        {
            _logger.LogError("Error creating default background image: " + ex.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// Compares every path the scanner database knows with the disk and with the current AU list,
    /// and removes each missing one from both databases.
    /// </summary>
    private async Task CleanupRemovedPlugins()
    {
        List<string> knownPluginPaths = await _scannerDatabaseService.GetAllScannedPluginPaths();
        // Only AU identifiers come from pluginFiles; file paths are checked directly on disk in
        // GetRemovedPlugins.
        List<string> existingAUPaths = pluginFiles.Where(p => p.Path.StartsWith(AU_PREFIX)).Select(p => p.Path).ToList();
        List<string> removedPlugins = GetRemovedPlugins(knownPluginPaths, existingAUPaths);

        foreach (string pluginPath in removedPlugins)
        {
            await RemovePluginFromSystem(pluginPath);
        }
    }

    /// <summary>
    /// Deletes the scan job first, under the scanner lock, then every profile plugin row at that
    /// path together with its configuration file. Without a scan job nothing is deleted. Any error
    /// is logged and the caller goes on with the next path.
    /// </summary>
    private async Task RemovePluginFromSystem(string pluginPath)
    {
        try
        {
            PluginScanJob pluginScanJob = await _scannerDatabaseService.GetPluginScanJobByPath(pluginPath);

            if (pluginScanJob == null)
            {
                return;
            }

            await scannerDbSemaphore.WaitAsync();
            try
            {
                await _scannerDatabaseService.DeletePluginScanJob(pluginScanJob);
            }
            finally
            {
                scannerDbSemaphore.Release();
            }

            List<Plugin> plugins = await _profilesDatabaseService.GetPluginsByPath(pluginPath);

            // The path can match several plugin rows; each one is removed.
            foreach (var plugin in plugins)
            {
                if (plugin != null)
                {
                    _logger.Log($"Removing plugin {plugin.Name} with version {plugin.Version} from database, as it has been removed from the system", _loggerPrefix);
                    // The configuration file is deleted before the plugin row it belongs to.
                    await _profilesDatabaseService.DeleteConfigurationFileIfExists(plugin.Id);
                    await _profilesDatabaseService.DeletePluginAsync(plugin.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error removing plugin from database: " + ex.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// Collects the rows to drop from every group first and deletes them afterwards; Distinct keeps
    /// a row that was chosen twice from being deleted twice.
    /// </summary>
    private async Task RemoveDuplicatePluginEntries()
    {
        List<DuplicatePluginGroup> duplicatePlugins = await _profilesDatabaseService.GetPluginsWithDuplicateEntries();
        List<Plugin> pluginsToRemove = new List<Plugin>();

        foreach (DuplicatePluginGroup duplicateGroup in duplicatePlugins)
        {
            List<Plugin> pluginsToRemoveFromGroup = DeterminePluginsToRemoveFromDuplicateGroup(duplicateGroup);
            pluginsToRemove.AddRange(pluginsToRemoveFromGroup);
        }

        foreach (Plugin plugin in pluginsToRemove.Distinct())
        {
            _logger.Log($"Removing old version plugin entry {plugin.Name} with version {plugin.Version}", _loggerPrefix);
            await _profilesDatabaseService.DeleteConfigurationFileIfExists(plugin.Id);
            await _profilesDatabaseService.DeletePluginAsync(plugin.Id);
        }
    }

    /// <summary>
    /// When the on-disk version is known, rows with any other version are removed, but only if at
    /// least one row matches it; otherwise one lowest-version row goes. Example: disk 2.1, rows 2.0
    /// and 2.1 removes 2.0. Disk 3.0, rows 2.0 and 2.1: none matches, so only the lowest goes. Disk
    /// 2.1, rows 2.1 and 2.1: nothing differs, so one of them goes. A non-empty group always loses
    /// at least one row.
    /// </summary>
    private List<Plugin> DeterminePluginsToRemoveFromDuplicateGroup(DuplicatePluginGroup duplicateGroup)
    {
        List<Plugin> pluginsToRemove = new List<Plugin>();

        string targetVersion = pluginFiles.FirstOrDefault(p => p.Path == duplicateGroup.Path)?.Version;
        bool hasTargetVersion = !string.IsNullOrEmpty(targetVersion);

        if (hasTargetVersion)
        {
            // Normalized so it can be compared with the stored versions by plain string equality.
            targetVersion = NODE.Core.Helpers.PluginVersionsHelper.NormalizeVersion(targetVersion);
            List<int> idsToRemove = duplicateGroup.Plugins
                .Where(p => p.Version != targetVersion)
                .Select(p => p.Id)
                .ToList();

            if (idsToRemove.Any() && idsToRemove.Count < duplicateGroup.Plugins.Count)
            {
                pluginsToRemove.AddRange(duplicateGroup.Plugins.Where(p => idsToRemove.Contains(p.Id)));
            }
            else
            {
                Plugin pluginWithLowestVersion = FindLowestVersionPlugin(duplicateGroup.Plugins);

                if (pluginWithLowestVersion != null)
                {
                    pluginsToRemove.Add(pluginWithLowestVersion);
                }
            }
        }
        else
        {
            Plugin pluginWithLowestVersion = FindLowestVersionPlugin(duplicateGroup.Plugins);

            if (pluginWithLowestVersion != null)
            {
                pluginsToRemove.Add(pluginWithLowestVersion);
            }
        }

        return pluginsToRemove;
    }

    /// <summary>
    /// A row without a version is returned at once. Otherwise the first row seeds the candidate and
    /// each later row replaces it when CompareVersions(row, candidate) returns false. An empty list
    /// returns null.
    /// </summary>
    private Plugin FindLowestVersionPlugin(List<Plugin> plugins)
    {
        Plugin pluginWithLowestVersion = null;
        string lowestVersion = null;

        foreach (Plugin plugin in plugins)
        {
            if (string.IsNullOrEmpty(plugin.Version))
                return plugin;

            if (lowestVersion == null || !NODE.Core.Helpers.PluginVersionsHelper.CompareVersions(plugin.Version, lowestVersion))
            {
                lowestVersion = plugin.Version;
                pluginWithLowestVersion = plugin;
            }
        }

        return pluginWithLowestVersion;
    }

    /// <summary>
    /// No process from a previous run owns these jobs any more. Resetting them to Queued lets
    /// them be scanned again.
    /// </summary>
    private async Task ResetHangingJobsFromPreviousSessions()
    {
        // The lock is held across the whole loop, so no scanner can be handed one of these jobs
        // while they are rewritten.
        await scannerDbSemaphore.WaitAsync();
        try
        {
            List<PluginScanJob> scanningPlugins = await _scannerDatabaseService.GetPluginScansByStatus(ScanStatus.Scanning);

            foreach (PluginScanJob scanningPlugin in scanningPlugins)
            {
                scanningPlugin.Status = ScanStatus.Queued;
                await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(scanningPlugin);
            }
        }
        finally
        {
            scannerDbSemaphore.Release();
        }
    }

    /// <summary>
    /// Compares the current pluginFiles against the version stored with each job, then refreshes
    /// pluginFiles from disk. Because the refresh comes after the comparison, a version change on
    /// disk is acted on during the following pass. Files without a job are left to PrepareScanJobs.
    /// </summary>
    private async Task CheckForPluginVersionChanges()
    {
        try
        {
            Dictionary<string, string> existingPathsAndVersionsDict = await _scannerDatabaseService.GetAllPluginPathsAndVersionsAsync();

            foreach (PluginFile pluginFile in pluginFiles)
            {
                if (existingPathsAndVersionsDict.TryGetValue(pluginFile.Path, out string existingVersion))
                {
                    await HandleVersionMismatch(pluginFile, existingVersion);
                }
            }

            await GetPluginPaths();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error checking for different versions of plugins: " + ex.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// Example: stored empty and disk 2.0 only records 2.0; stored 1.0 and disk 2.0 queues a
    /// rescan; an empty disk version changes nothing, whatever is stored.
    /// </summary>
    private async Task HandleVersionMismatch(PluginFile pluginFile, string existingVersion)
    {
        if (string.IsNullOrEmpty(existingVersion) && !string.IsNullOrEmpty(pluginFile.Version))
        {
            await PatchSystemVersion(pluginFile);
            return;
        }

        if (!string.IsNullOrEmpty(pluginFile.Version) && pluginFile.Version != existingVersion)
        {
            await MarkPluginForRescan(pluginFile, existingVersion);
        }
    }

    /// <summary>
    /// Records a version that was unknown before without changing the job status, so no rescan is
    /// triggered.
    /// </summary>
    private async Task PatchSystemVersion(PluginFile pluginFile)
    {
        _logger.Log($"Patching system version for plugin {Path.GetFileName(pluginFile.Path)} to {pluginFile.Version}", _loggerPrefix);
        PluginScanJob pluginScanJob = await _scannerDatabaseService.GetPluginScanJobByPath(pluginFile.Path);

        if (pluginScanJob != null)
        {
            pluginScanJob.PluginSystemVersion = pluginFile.Version;
            await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(pluginScanJob);
        }
    }

    private async Task MarkPluginForRescan(PluginFile pluginFile, string existingVersion)
    {
        _logger.Log($"Plugin {Path.GetFileName(pluginFile.Path)} has a different version on the system ({pluginFile.Version}) than in the database ({existingVersion}). Scanning new version", _loggerPrefix);
        PluginScanJob pluginScanJob = await _scannerDatabaseService.GetPluginScanJobByPath(pluginFile.Path);

        if (pluginScanJob != null)
        {
            // Relies on the ScanStatus order: values below Scanned mean the job has not finished,
            // so it is left as it is.
            if (pluginScanJob.Status < ScanStatus.Scanned) return;

            pluginScanJob.Status = ScanStatus.Queued;
            pluginScanJob.PluginSystemVersion = pluginFile.Version;
            // Taken off the scanned count because the job is counted again when its rescan
            // finishes.
            _scanState.ScannedCount--;
            await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(pluginScanJob);
        }
        else
        {
            // Without an existing job, a new one is created in Queued state with the disk version.
            PluginScanJob newScanJob = new PluginScanJob
            {
                PluginPath = pluginFile.Path,
                PluginSystemVersion = pluginFile.Version,
                Status = ScanStatus.Queued
            };
            await _scannerDatabaseService.CreatePluginScanDataIfNotExists(newScanJob);
        }
    }

    /// <summary>
    /// Sets the footer total to the number of files and makes sure each file has a job. It is
    /// called for every file on every pass, so existing jobs must survive the call. With no files
    /// it returns at once and TotalPlugins keeps its last value.
    /// </summary>
    private async Task PrepareScanJobs()
    {
        if (_scannerTaskCancellationTokenSource.Token.IsCancellationRequested || pluginFiles.Count == 0) return;
        _scanState.TotalPlugins = pluginFiles.Count;

        await scannerDbSemaphore.WaitAsync();
        try
        {
            foreach (PluginFile pluginFile in pluginFiles)
            {
                // Cancellation is checked per file because the scanner lock is held for the whole
                // loop.
                if (_scannerTaskCancellationTokenSource.Token.IsCancellationRequested) break;
                await _scannerDatabaseService.CreatePluginScanDataIfNotExists(new PluginScanJob
                {
                    PluginPath = pluginFile.Path,
                    PluginSystemVersion = pluginFile.Version,
                    Status = ScanStatus.Queued
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error preparing plugin scan: " + ex.Message, _loggerPrefix);
        }
        finally
        {
            scannerDbSemaphore.Release();
        }
    }

    /// <summary>
    /// Looks at every job in Scanning and acts on those older than their timeout; an error stops
    /// the check for this pass and is logged.
    /// </summary>
    private async Task CheckForHangingJobs(float pluginScannerTimeout)
    {
        try
        {
            List<PluginScanJob> potentialHangingJobs = await GetPotentialHangingJobs();
            foreach (PluginScanJob hangingJob in potentialHangingJobs)
            {
                bool shouldStopJob = ShouldStopHangingJob(hangingJob, pluginScannerTimeout);
                if (shouldStopJob)
                {
                    await HandleHangingJob(hangingJob);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error checking for hanging jobs: " + ex.Message, _loggerPrefix);
        }
    }

    private async Task<List<PluginScanJob>> GetPotentialHangingJobs()
    {
        await scannerDbSemaphore.WaitAsync();
        try
        {
            return await _scannerDatabaseService.GetPluginScansByStatus(ScanStatus.Scanning);
        }
        finally
        {
            scannerDbSemaphore.Release();
        }
    }

    /// <summary>
    /// Uses job.Timestamp as the start. With a 5 minute setting: a plain job times out after 5
    /// minutes, one whose file name starts with a knownBundles prefix after 25, and one the scanner
    /// reported as a bundle after 50.
    /// </summary>
    private bool ShouldStopHangingJob(PluginScanJob job, float pluginScannerTimeout)
    {
        TimeSpan timeSinceStart = DateTime.UtcNow - job.Timestamp;

        if (!job.IsBundle)
        {
            float pluginScannerTimeoutToUse = pluginScannerTimeout;
            if (knownBundles.Any(k => Path.GetFileName(job.PluginPath).StartsWith(k)))
            {
                pluginScannerTimeoutToUse = pluginScannerTimeout * 5;
            }
            return timeSinceStart > TimeSpan.FromMinutes(pluginScannerTimeoutToUse);
        }

        return timeSinceStart > TimeSpan.FromMinutes(pluginScannerTimeout * 10);
    }

    /// <summary>
    /// Three outcomes for a job stuck in Scanning. If its scanner still runs it and the session
    /// matches, the process is killed. If it carries a session id but no live scanner owns it, it
    /// is orphaned and marked failed. If it has no session at all, it goes back to Queued.
    /// </summary>
    private async Task HandleHangingJob(PluginScanJob hangingJob)
    {
        // A result already waiting in the success queue means the scan finished; a timeout now
        // would record a failure for a plugin that is about to be written as a success.
        if (scannedPluginsQueue.Any(p => p.PluginPath == hangingJob.PluginPath))
        {
            _logger.Log($"Plugin {hangingJob.PluginPath} is already in processing queue, skipping timeout action", _loggerPrefix);
            return;
        }

        bool isCurrentJob = IsJobCurrentlyRunning(hangingJob);

        if (isCurrentJob)
        {
            await HandleActiveHangingJob(hangingJob);
        }
        else if (hangingJob.SessionId != Guid.Empty)
        {
            await HandleOrphanedJob(hangingJob);
        }
        else
        {
            await RequeueHangingJob(hangingJob);
        }
    }

    /// <summary>
    /// True only when the slot named by the job's ScannerId still holds this job with the same
    /// session and its process has not exited. A requeued job has ScannerId -1, which matches no
    /// slot.
    /// </summary>
    private bool IsJobCurrentlyRunning(PluginScanJob job)
    {
        if (!currentScanJobs.TryGetValue(job.ScannerId, out PluginScanJob currentJob)) return false;
        bool jobIsCurrentJob = currentJob != null && currentJob.PluginPath == job.PluginPath
                               && currentJob.SessionId == job.SessionId;
        bool processIsStillRunning = scannerProcesses.TryGetValue(job.ScannerId, out Process scannerProcess)
                                    && scannerProcess != null && !scannerProcess.HasExited;

        return jobIsCurrentJob && processIsStillRunning;
    }

    /// <summary>
    /// Records the failure in the database and in memory, queues it for the failure writer, then
    /// kills the process; the next pass restarts the slot because its process has exited.
    /// </summary>
    private async Task HandleActiveHangingJob(PluginScanJob hangingJob)
    {
        _logger.Log("Hanging job detected: " + hangingJob.PluginPath, _loggerPrefix);
        hangingJob.Status = ScanStatus.ScannedWithError;
        hangingJob.ErrorMessage = "Hanging job detected. Stopped by N.O.D.E";
        await UpdateHangingJobInDatabase(hangingJob);

        // The in-memory job is also marked ScannedWithError so the process Exited handler sees that status
        // and skips its own failure handling.
        if (currentScanJobs.TryGetValue(hangingJob.ScannerId, out PluginScanJob jobToUpdate))
        {
            if (jobToUpdate != null)
            {
                jobToUpdate.Status = ScanStatus.ScannedWithError;
                jobToUpdate.ErrorMessage = "Hanging job detected. Stopped by N.O.D.E";
            }
        }

        failedPluginsQueue.Enqueue(new PluginScanData
        {
            Name = Path.GetFileName(hangingJob.PluginPath),
            PluginPath = hangingJob.PluginPath,
            Status = ScanStatus.ScannedWithError,
            ErrorMessage = "Hanging job detected. Stopped by N.O.D.E"
        });
        TriggerQueueProcessing();

        // KillScanner clears the slot's job and session before the kill, so the Exited handler
        // finds no job to report.
        await KillScanner(hangingJob.ScannerId);
        _scanState.FailedCount++;
    }

    private async Task HandleOrphanedJob(PluginScanJob hangingJob)
    {
        // The job is re-read from the database because it may have finished since the list was
        // loaded. Any status after Scanning means it completed and must not be marked ScannedWithError.
        PluginScanJob currentJobState = await GetCurrentJobState(hangingJob.Id);

        if (currentJobState != null && currentJobState.Status > ScanStatus.Scanning)
            return;

        _logger.Log($"Orphaned job detected (session {hangingJob.SessionId}, scanner moved on): {hangingJob.PluginPath}", _loggerPrefix);
        hangingJob.Status = ScanStatus.ScannedWithError;
        hangingJob.ErrorMessage = "Job orphaned - scanner moved to next plugin";
        await UpdateHangingJobInDatabase(hangingJob);
        _scanState.FailedCount++;

        failedPluginsQueue.Enqueue(new PluginScanData
        {
            Name = Path.GetFileName(hangingJob.PluginPath),
            PluginPath = hangingJob.PluginPath,
            Status = ScanStatus.ScannedWithError,
            ErrorMessage = "Job orphaned - scanner moved to next plugin"
        });
        TriggerQueueProcessing();
    }

    /// <summary>
    /// Clears the owner fields so IsJobCurrentlyRunning can never match the job to a slot and it
    /// can be handed out again like a new one.
    /// </summary>
    private async Task RequeueHangingJob(PluginScanJob hangingJob)
    {
        _logger.Log("Hanging job detected, but scanner process has exited, so we are restarting it: " + hangingJob.PluginPath, _loggerPrefix);
        hangingJob.Status = ScanStatus.Queued;
        hangingJob.ScannerId = -1;
        hangingJob.ErrorMessage = "";
        hangingJob.SessionId = null;
        await UpdateHangingJobInDatabase(hangingJob);
    }

    private async Task<PluginScanJob> GetCurrentJobState(int jobId)
    {
        await scannerDbSemaphore.WaitAsync();
        try
        {
            return await _scannerDatabaseService.GetPluginScanJobById(jobId);
        }
        finally
        {
            scannerDbSemaphore.Release();
        }
    }

    /// <summary>
    /// Every hang outcome writes through here, so its status change is serialized with
    /// PopNextPluginToScan.
    /// </summary>
    private async Task UpdateHangingJobInDatabase(PluginScanJob job)
    {
        await scannerDbSemaphore.WaitAsync();
        try
        {
            await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(job);
        }
        finally
        {
            scannerDbSemaphore.Release();
        }
    }

    /// <summary>
    /// Starts a process in each free slot, one per ready job, up to the slot count. Example: 3
    /// slots, 2 ready jobs, slot 0 running: slots 1 and 2 get new processes. A slot counts as free
    /// when it has no process or its process has exited.
    /// </summary>
    private async Task StartScannersForAvailableJobs(int parallelProcessesCount, int jobsReadyToBeProcessed)
    {
        int scannerIndex = 0;
        while (scannerIndex < parallelProcessesCount && jobsReadyToBeProcessed > 0)
        {
            if (scannerProcesses.TryGetValue(scannerIndex, out Process process))
            {
                if (process == null || process.HasExited)
                {
                    StartScanner(DataLocationHelpers.GetWorkingDirectory(), scannerIndex, scannerPorts[scannerIndex]);
                    // Keeps Rescan so the footer goes on showing the rescan text; any other state
                    // becomes Scanning.
                    _scanState.State = _scanState.State == ScannerState.Rescan ? ScannerState.Rescan : ScannerState.Scanning;
                    TriggerUIUpdate();
                    jobsReadyToBeProcessed--;
                }
            }
            scannerIndex++;
        }
    }

    /// <summary>
    /// Completion needs every process gone, both result queues empty and no job left in Scanning.
    /// Jobs in Scanned count as finished here, and a result still being written is covered by the
    /// queue check, because it leaves its queue only after the write. State becomes Done on every
    /// pass that meets this; the log and InitialScanningDone happen once.
    /// </summary>
    private async Task HandleScanCompletion(DateTime scanStartTime)
    {
        bool allScannersExited = scannerProcesses.Values.All(p => p == null || p.HasExited);
        bool queuesEmpty = scannedPluginsQueue.IsEmpty && failedPluginsQueue.IsEmpty;
        int stillScanning = await _scannerDatabaseService.GetNumberOfPluginScansByStatus(ScanStatus.Scanning);

        if (!_scanCompletionHandled)
        {
            // This diagnostic line is logged on each check until the first completion has been
            // handled.
            _logger.Log($"Completion check: AllScannersExited={allScannersExited}, QueuesEmpty={queuesEmpty}, StillScanningInDB={stillScanning}, ScannedCount={_scanState.ScannedCount}, FailedCount={_scanState.FailedCount}, TotalPlugins={_scanState.TotalPlugins}", _loggerPrefix);
        }

        if (allScannersExited && queuesEmpty && stillScanning == 0)
        {
            _scanState.State = ScannerState.Done;

            if (!_scanCompletionHandled)
            {
                _scanCompletionHandled = true;
                _logger.Log($"Scanning completed in {(DateTime.UtcNow - scanStartTime).TotalSeconds} seconds", _loggerPrefix);
                TriggerUIUpdate();
                InitialScanningDone?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private async Task<int> GetPluginCountSafely()
    {
        await scannerDbSemaphore.WaitAsync();
        try
        {
            return await _scannerDatabaseService.GetPluginCount();
        }
        finally
        {
            scannerDbSemaphore.Release();
        }
    }

    private async Task<int> GetJobsReadyCount()
    {
        await scannerDbSemaphore.WaitAsync();
        try
        {
            return await _scannerDatabaseService.GetNumberOfPluginScansByStatus(ScanStatus.Queued);
        }
        finally
        {
            scannerDbSemaphore.Release();
        }
    }

    /// <summary>
    /// Idle with nothing queued sleeps 30 s, Scanning 2 s, and every other case 10 s, for example
    /// Done, Rescan, or Idle with queued jobs.
    /// </summary>
    private async Task DelayBasedOnState(int jobsReadyToBeProcessed)
    {
        int timeoutMs;

        if (_scanState.State == ScannerState.Idle && jobsReadyToBeProcessed == 0)
        {
            timeoutMs = 30000;
        }
        else if (_scanState.State == ScannerState.Scanning)
        {
            timeoutMs = 2000;
        }
        else
        {
            timeoutMs = 10000;
        }

        try
        {
            // A release from TriggerScanCheck ends the wait early; cancellation throws and is
            // swallowed here, and the loop condition in ScanAsync then ends the loop.
            bool wasSignaled = await _workAvailableSignal.WaitAsync(timeoutMs, _scannerTaskCancellationTokenSource.Token);
            if (wasSignaled)
            {
                _logger.LogDebug("Scanner woke up due to explicit signal", _loggerPrefix);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Releases only when no signal is pending, so several triggers between two waits wake the loop
    /// once; a SemaphoreFullException is ignored.
    /// </summary>
    public void TriggerScanCheck()
    {
        try
        {
            if (_workAvailableSignal.CurrentCount == 0)
            {
                _workAvailableSignal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Clears the slot's job and session first, then kills the process and waits for it to exit.
    /// The indexers throw for a slot that was never created, so scannerIndex must be an initialized
    /// slot.
    /// </summary>
    private async Task KillScanner(int scannerIndex)
    {
        currentScanJobs.TryUpdate(scannerIndex, null, currentScanJobs[scannerIndex]);
        scannerSessions.TryUpdate(scannerIndex, Guid.Empty, scannerSessions[scannerIndex]);
        if (scannerProcesses.TryGetValue(scannerIndex, out var process))
        {
            if (process != null && !process.HasExited)
            {
                _logger.Log($"Killing scanner process {scannerIndex}", _loggerPrefix);
                process?.Kill();
                await process?.WaitForExitAsync();
            }
        }
    }

    /// <summary>
    /// Sleeps until TriggerQueueProcessing releases the signal, then drains both queues in order;
    /// one wake-up handles everything queued up to that moment, so coalesced signals lose nothing.
    /// </summary>
    public async Task ProcessScanQueueAsync()
    {
        while (!_parseScannerCancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                await _queueProcessingSignal.WaitAsync(_parseScannerCancellationTokenSource.Token);

                bool processedAny = false;

                // Successful results are written before failures, and the main loop is woken
                // afterwards so it can start more scanners or detect completion. A result leaves
                // its queue only once written, so completion never sees it as done before that.
                while (scannedPluginsQueue.TryPeek(out PluginScanData pluginScanData))
                {
                    await ProcessScanAsync(pluginScanData);
                    scannedPluginsQueue.TryDequeue(out _);
                    processedAny = true;
                }

                while (failedPluginsQueue.TryPeek(out PluginScanData failedPluginScanData))
                {
                    await ProcessFailedScanAsync(failedPluginScanData);
                    failedPluginsQueue.TryDequeue(out _);
                    processedAny = true;
                }

                // Trigger main scanner loop if we processed any items
                if (processedAny)
                    TriggerScanCheck();
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Works like TriggerScanCheck: a release only when the count is zero, since the consumer
    /// drains everything on its next wake-up anyway.
    /// </summary>
    public void TriggerQueueProcessing()
    {
        try
        {
            if (_queueProcessingSignal.CurrentCount == 0)
            {
                _queueProcessingSignal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Refreshes every 500 ms while a scan runs, which animates the dots; otherwise it waits for
    /// TriggerUIUpdate with no timeout. In Idle state nothing is sent.
    /// </summary>
    public async Task UpdateScanTextAsync()
    {
        while (!_scannerTaskCancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                int timeoutMs = _isScanning ? 500 : -1;
                // A timeout of -1 makes SemaphoreSlim.WaitAsync wait without limit.
                await _uiUpdateSignal.WaitAsync(timeoutMs, _scannerTaskCancellationTokenSource.Token);

                if (_scanState.State != ScannerState.Idle)
                {
                    UpdateTextOnUI();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void TriggerUIUpdate()
    {
        try
        {
            if (_uiUpdateSignal.CurrentCount == 0)
            {
                _uiUpdateSignal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Builds the footer from the state. Example in Scanning: ScannedCount 10, FailedCount 2,
    /// TotalPlugins 50, current plugin X.vst3 and _dots 2 give "Scanned 12/50 plugins - [X.vst3].."
    /// and _dots becomes 3. It is called from the footer loop and also directly from
    /// SendNextPluginToScanner.
    /// </summary>
    public void UpdateTextOnUI()
    {
        string footerTextToSend = "";

        if (_scanState.State == ScannerState.Scanning)
        {
            _isScanning = true;
            footerTextToSend = $"Scanned {_scanState.ScannedCount + _scanState.FailedCount}/{_scanState.TotalPlugins} plugins";

            if (_scanState.CurrentPlugin != null)
            {
                footerTextToSend += " - [" + _scanState.CurrentPlugin + "]";
            }

            footerTextToSend += new string('.', _dots);
            _dots = (_dots + 1) % 4;
        }
        else if (_scanState.State == ScannerState.Done)
        {
            _isScanning = false;
            footerTextToSend = "Scanning complete";
        }
        else if (_scanState.State == ScannerState.Rescan)
        {
            _isScanning = true;
            footerTextToSend = $"Rescanning " + _scanState.CurrentPlugin;
        }
        else if (_scanState.State == ScannerState.Idle)
        {
            _isScanning = false;
        }

        // Done is sent again even when unchanged, so every Done refresh raises the event; an empty
        // text is stored but not sent.
        if (footerTextToSend != _lastFooterMessage || _scanState.State == ScannerState.Done)
        {
            _lastFooterMessage = footerTextToSend;
            if (!string.IsNullOrEmpty(footerTextToSend))
            {
                PluginScanTextUpdated?.Invoke(this, footerTextToSend);
            }
        }
    }

    /// <summary>
    /// Writes one successful result. Under the profiles lock it picks a case: same name, vendor,
    /// version and format with the same identifier (nothing to do); the same with a new identifier
    /// (update the row found by path and name); an earlier version at the same path (update or
    /// overwrite that row); or none (a new row). New or overwritten rows get default colors, a
    /// format-based background and a default profile. The scan job then becomes Parsed or
    /// ParsedWithError.
    /// </summary>
    public async Task ProcessScanAsync(PluginScanData scanForProcessing)
    {
        PluginFormat pluginFormat = EnumParser.ParseFormatFromString(scanForProcessing.Format);

        await profilesDbSemaphore.WaitAsync();
        Plugin existingPlugin; 
        
        try
        {
            string pluginIdentifier = await _profilesDatabaseService.GetPluginExistsAsync(
                scanForProcessing.Name,
                scanForProcessing.Vendor,
                scanForProcessing.Version,
                pluginFormat);

            // A non-empty identifier means a row with this name, vendor, version and format is
            // already stored.
            if (!string.IsNullOrEmpty(pluginIdentifier))
            {
                if (pluginIdentifier == scanForProcessing.Identifier)
                {
                    // Returning here skips the rest of the method, so the scan job status is not
                    // set to Parsed and the main loop is not woken.
                    return;
                }

                // The row to update is found by path and name rather than by the version match
                // above.
                existingPlugin = await _profilesDatabaseService.GetPluginFromPathAndNameAsync(scanForProcessing.PluginPath, scanForProcessing.Name);
                if (existingPlugin != null)
                {
                    existingPlugin.Identifier = scanForProcessing.Identifier;
                    await _profilesDatabaseService.UpdatePluginAsync(existingPlugin);

                    int paramCount = (scanForProcessing.Parameters ?? Enumerable.Empty<NODE.Core.Models.Parameter>()).Count();
                    // At 128 or more parameters, any existing configuration file is deleted first
                    // and a Pending AbletonLiveAPPC one is created, so the plugin has at
                    // most one.
                    if (paramCount >= 128)
                    {
                        await _profilesDatabaseService.DeleteConfigurationFileIfExists(existingPlugin.Id);
                        ConfigurationFile configurationFile = new ConfigurationFile
                        {
                            PluginId = existingPlugin.Id,
                            Type = ConfigurationFileType.AbletonLiveAPPC,
                            Status = ConfigurationFileStatus.Pending
                        };
                        await _profilesDatabaseService.CreateConfigurationFileAsync(configurationFile);
                    }
                    // Like the return above, this leaves the scan job in its Scanned status.
                    return;
                }
                
                _logger.LogWarning($"Plugin {scanForProcessing.Name} not found by path {scanForProcessing.PluginPath} when trying to update identifier", _loggerPrefix);
                return;
            }

            // Looks for an earlier version to update in place; one stored at a different path is
            // treated as a separate plugin, so a new row is created instead.
            existingPlugin = await _profilesDatabaseService.GetPluginThatExistsAsPreviousVersion(scanForProcessing.Name, scanForProcessing.Vendor, scanForProcessing.Version, pluginFormat);
            if (existingPlugin != null)
            {
                if (existingPlugin.Path != scanForProcessing.PluginPath)
                {
                    _logger.Log($"Plugin {scanForProcessing.Name} with version {scanForProcessing.Version} already exists, but with a different path: {existingPlugin.Path}. Creating a new plugin entry", _loggerPrefix);
                    existingPlugin = null;
                }
            }
        }
        finally
        {
            // The lock is released while the plugin and its profile are built and taken again for
            // the writes.
            profilesDbSemaphore.Release();
        }

        Plugin plugin = scanForProcessing.ToPlugin();

        if (plugin == null)
        {
            _logger.LogError("Failed to convert scan data to plugin for plugin: " + scanForProcessing.Name, _loggerPrefix);
            scanForProcessing.ErrorMessage = "Failed to convert scan data to plugin";
            scanForProcessing.Status = ScanStatus.ScannedWithError;
            // Handled as a failure directly, bypassing the failure queue. The profiles lock is
            // already released here, which matters because ProcessFailedScanAsync takes the same
            // lock.
            await ProcessFailedScanAsync(scanForProcessing);
            return;
        }

        plugin.PrimaryColor = defaultPrimaryColor;  
        plugin.SecondaryColor = defaultSecondaryColor;
        
        // VST and VST3 share one default background id, AAX gets another, and every other format
        // the plain default.
        switch (plugin.Format)
        {
            case PluginFormat.VST:
            case PluginFormat.VST3:
                plugin.BackgroundImageId = (uint)DefaultBackgroundImages.GarrotiaDefault;
                break;
            case PluginFormat.AAX:
                plugin.BackgroundImageId = (uint)DefaultBackgroundImages.AbletonDefault;
                break;
            default:
                plugin.BackgroundImageId = (uint)DefaultBackgroundImages.Default;
                break;
        }

        // Pages are laid out from the parameter list; the single profile is marked as default and
        // owned by GuidHelper.DefaultGuid().
        List<NODE.Core.Models.Parameter> parameters = plugin.Parameters.ToList();
        List<ProfilePage> pages = DefaultProfileLayoutService.CreatePages(parameters);

        Profile profile = new Profile
        {
            Name = "Default",
            Version = 0,
            ProfilePages = pages,
            IsDefault = true,
            OwnerId = GuidHelper.DefaultGuid()
        };

        plugin.Profiles = new List<Profile>() { profile };

        string storeError = null;
        await profilesDbSemaphore.WaitAsync();
        try
        {
            // Previous-version case: the new plugin takes the old Id. Differing parameters
            // overwrite the row with everything built above; equal ones only carry the new
            // identifier and version over, keeping the old profiles, colors and background.
            if (existingPlugin != null)
            {
                _logger.Log($"Plugin {scanForProcessing.Name} with version {scanForProcessing.Version} already exists, updating existing plugin", _loggerPrefix);
                plugin.Id = existingPlugin.Id;
                plugin.SyncStatus = Core.Enums.SyncStatus.Checked;
                bool parameterListsAreEqual = CompareParameters.Compare(existingPlugin.Parameters, plugin.Parameters);
                if (!parameterListsAreEqual)
                {
                    await _profilesDatabaseService.OverwritePluginAsync(plugin, true);
                }
                else
                {
                    existingPlugin.Identifier = plugin.Identifier;
                    existingPlugin.Version = plugin.Version;

                    await _profilesDatabaseService.UpdatePluginAsync(existingPlugin);
                }
            }
            else
            {
                await _profilesDatabaseService.CreatePluginAsync(plugin);
            }
            // Runs for new and updated rows alike, once plugin.Id is known;
            // RemoveFailedEntryForPlugin is then called with the path so an earlier failure entry
            // there can be cleared.
            PluginSyncStatus pluginSyncStatus = new PluginSyncStatus
            {
                PluginId = plugin.Id
            };
            await _profilesDatabaseService.CreatePluginSyncStatusAsync(pluginSyncStatus);
            await _profilesDatabaseService.RemoveFailedEntryForPlugin(plugin.Path);
            int paramCountFinal = (parameters ?? Enumerable.Empty<NODE.Core.Models.Parameter>()).Count();
            // The same rule as the identifier-update branch: the earlier row's configuration file
            // is deleted before a new Pending one is created.
            if (paramCountFinal >= 128)
            {
                if (existingPlugin != null)
                {
                    await _profilesDatabaseService.DeleteConfigurationFileIfExists(existingPlugin.Id);
                }
                ConfigurationFile configurationFile = new ConfigurationFile
                {
                    PluginId = plugin.Id,
                    Type = ConfigurationFileType.AbletonLiveAPPC,
                    Status = ConfigurationFileStatus.Pending
                };
                await _profilesDatabaseService.CreateConfigurationFileAsync(configurationFile);
            }
        }
        catch (Exception ex)
        {
            // Logs the innermost message when the first inner exception only refers onward, then
            // the outer message as well; storeError keeps the outer message for the scan job.
            if (ex.InnerException != null)
            {
                if (ex.InnerException.Message.Contains("See the inner exception for details.") && ex.InnerException.InnerException != null)
                {
                    _logger.LogError("Error creating plugin: " + ex.InnerException.InnerException.Message, _loggerPrefix);
                }
                else
                {
                    _logger.LogError("Error creating plugin: " + ex.InnerException.Message, _loggerPrefix);
                }
            }
            else
            {
                _logger.LogError("Error creating plugin: " + ex.Message, _loggerPrefix);
            }

            _logger.LogError("Error creating plugin: " + ex.Message, _loggerPrefix);
            storeError = "Error creating plugin: " + ex.Message;
        }
        finally
        {
            profilesDbSemaphore.Release();
        }

        await scannerDbSemaphore.WaitAsync();
        try
        {
            // After a database error above the job ends ParsedWithError, so Rescan failed scans it again.
            await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(scanForProcessing.PluginPath, storeError == null ? ScanStatus.Parsed : ScanStatus.ParsedWithError, storeError ?? "");
        }
        finally
        {
            scannerDbSemaphore.Release();
        }

        // Raised even after a database error, because that error is recorded on the job instead of
        // being thrown.
        PluginAddedToDatabase?.Invoke(this, EventArgs.Empty);
        TriggerScanCheck();
    }

    /// <summary>
    /// Stores a failure placeholder row unless a row with this path and name already exists. In
    /// that case it returns before the job update, so the job stays ScannedWithError and the main
    /// loop is not woken. An exception from CreatePluginAsync goes to the caller after the lock is
    /// released.
    /// </summary>
    public async Task ProcessFailedScanAsync(PluginScanData scanForProcessing)
    {
        Plugin plugin = scanForProcessing.ToFailedPlugin();

        await profilesDbSemaphore.WaitAsync();
        try
        {
            Plugin existingPlugin = await _profilesDatabaseService.GetPluginFromPathAndNameAsync(scanForProcessing.PluginPath, scanForProcessing.Name);
            if (existingPlugin != null)
            {
                return;
            }

            await _profilesDatabaseService.CreatePluginAsync(plugin);
        }
        finally
        {
            profilesDbSemaphore.Release();
        }

        await scannerDbSemaphore.WaitAsync();
        try
        {
            await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(scanForProcessing.PluginPath, ScanStatus.ParsedWithError, scanForProcessing.ErrorMessage);
        }
        finally
        {
            scannerDbSemaphore.Release();
        }

        TriggerScanCheck();
    }

    /// <summary>
    /// Starts one scanner process for a slot. A fresh session id is stored before the start, so
    /// every job this process receives carries it. The process gets the working directory, its slot
    /// index and the port of the listener bound for that slot; the identity in its messages is used
    /// as the slot key.
    /// </summary>
    private void StartScanner(string workingPath, int scannerIndex, int port)
    {
        try
        {
            scannerSessions[scannerIndex] = Guid.NewGuid();
            var scannerName = "PluginScanner.exe";
            // On macOS the executable inside the PluginScanner.app bundle in the program directory
            // is used; elsewhere it is started by file name.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                scannerName = Path.Join(AppDataHelper.GetProgramDirectory(), "PluginScanner.app", "Contents", "MacOS", "PluginScanner");
            }

            // The working path is quoted so spaces in it survive; index and port are plain
            // numbers.
            string arguments = $"\"{workingPath}\" {scannerIndex} {port}";
            Process newProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = scannerName,
                    Arguments = arguments,
                    RedirectStandardOutput = false,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Exited is raised only with EnableRaisingEvents set; the handler runs on a
            // thread-pool thread, for killed processes too.
            newProcess.EnableRaisingEvents = true;
            newProcess.Exited += async (sender, e) =>
            {
                Process proc = (Process)sender;
                if (!proc.HasExited)
                {
                    await proc.WaitForExitAsync().ConfigureAwait(false);
                }

                // Exit codes 0 and 137 are not treated as a scan failure. Any other code marks the
                // current job ScannedWithError and queues it as failed.
                if (proc.ExitCode != 0 && proc.ExitCode != 137)
                {
                    PluginScanJob currentScanJob;
                    if (!currentScanJobs.TryGetValue(scannerIndex, out currentScanJob) || currentScanJob == null)
                    {
                        _logger.LogError($"Scanner {scannerIndex} exited with code {proc.ExitCode}, but no job found", _loggerPrefix);
                        return;
                    }

                    // Already marked failed by the hang handling or the ERROR handler, which also
                    // queued and counted the failure.
                    if (currentScanJob.Status == ScanStatus.ScannedWithError)
                        return;

                    currentScanJob.Status = ScanStatus.ScannedWithError;
                    currentScanJob.ErrorMessage = $"Scanner process exited with code: {proc.ExitCode}";

                    await scannerDbSemaphore.WaitAsync();
                    try
                    {
                        await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(currentScanJob);
                    }
                    finally
                    {
                        scannerDbSemaphore.Release();
                    }

                    failedPluginsQueue.Enqueue(new PluginScanData
                    {
                        Name = Path.GetFileName(currentScanJob.PluginPath),
                        PluginPath = currentScanJob.PluginPath,
                        Status = ScanStatus.ScannedWithError,
                        ErrorMessage = $"Scanner process exited with code: {proc.ExitCode}"
                    });
                    _scanState.FailedCount++;
                    TriggerQueueProcessing();

                    _logger.LogError($"Plugin process {scannerIndex} exited with code: {proc.ExitCode}", _loggerPrefix);
                }
                // Runs for every exit code, so jobs still stamped with this session are treated as
                // orphaned by the hang check.
                scannerSessions[scannerIndex] = Guid.Empty;
            };

            // Replaces whatever process the slot held before.
            scannerProcesses.AddOrUpdate(scannerIndex, newProcess, (key, oldValue) => newProcess);
            newProcess.Start();

            // Standard error is redirected, so it is read line by line and logged at debug level;
            // ReadLineAsync returns null at the end of the stream.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!newProcess.HasExited)
                    {
                        string error = await newProcess.StandardError.ReadLineAsync();
                        if (error != null)
                        {
                            _logger.LogDebug($"Scanner {scannerIndex} error: {error}", _loggerPrefix);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Error reading scanner {scannerIndex} error stream: {ex.Message}", _loggerPrefix);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError($"Plugin process {scannerIndex} threw exception: {ex.Message}", _loggerPrefix);
            // A process that failed to start leaves the slot with its session reset to Guid.Empty.
            scannerSessions[scannerIndex] = Guid.Empty;
        }
    }

    private async Task RunScannerCommunication(CancellationTokenSource cancellationTokenSource, int parallelProcessCount)
    {
        listeners = new List<TcpListener>();

        try
        {
            for (int i = 0; i < parallelProcessCount; i++)
            {
                listeners.Add(new TcpListener(System.Net.IPAddress.Loopback, 0));
                listeners[i].Start();
                // Taking the part after the only colon works because an IPv4 loopback address is
                // bound.
                int port = int.Parse(listeners[i].LocalEndpoint.ToString().Split(':')[1]);
                scannerPorts.Add(port);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error binding to port: " + ex.Message, _loggerPrefix);
            return;
        }

        foreach (TcpListener listener in listeners)
        {
            _ = Task.Run(() => WaitForScannerConnected(listener, cancellationTokenSource));
        }
    }

    /// <summary>
    /// Serves one connection at a time: the next client is accepted only after HandleScannerClient
    /// has finished with the current one. Errors are logged and the loop goes on until the token is
    /// cancelled.
    /// </summary>
    private async Task WaitForScannerConnected(TcpListener listener, CancellationTokenSource cancellationTokenSource)
    {
        while (!cancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _logger.Log("Scanner connected", _loggerPrefix);
                await HandleScannerClient(client, cancellationTokenSource);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error waiting for scanner connection: " + ex.Message, _loggerPrefix);
            }
        }
    }

    /// <summary>
    /// Counts an IOException as a lost connection when its inner SocketException carries one of
    /// these codes; any other IOException returns false.
    /// </summary>
    private bool IsSockedDisconnected(IOException ex)
    {
        if (ex.InnerException is SocketException socketEx)
        {
            return socketEx.SocketErrorCode == SocketError.ConnectionReset ||
                   socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
                   socketEx.SocketErrorCode == SocketError.Shutdown ||
                   socketEx.SocketErrorCode == SocketError.OperationAborted ||
                   socketEx.SocketErrorCode == SocketError.NetworkReset ||
                   socketEx.SocketErrorCode == SocketError.TimedOut;
        }
        return false;
    }

    /// <summary>
    /// Parses a message of identity, header and optional payload, separated by (char)31. Example:
    /// 2, DATA, {json} gives identity 2, header DATA and the JSON as payload. Fewer than two parts
    /// are ignored; a payload is taken only with exactly three parts, so extra separators leave it
    /// empty.
    /// </summary>
    private async Task HandleScannerPayload(NetworkStream stream, string message)
    {
        // Trailing NUL padding is removed, so it does not end up in the last field.
        message = message.TrimEnd('\0');
        string[] messageSplit = message.Split((char)31);
        if (messageSplit.Length < 2)
        {
            return;
        }


        // Convert.ToInt32 throws on a non-numeric identity, and the exception leaves this method.
        // The identity serves as slot key, so it has to match the index the process was started
        // with.
        int identity = Convert.ToInt32(messageSplit[0]);
        string header = messageSplit[1];
        string payload = "";
        if (messageSplit.Length == 3)
        {
            payload = messageSplit[2];
        }

        switch (header)
        {
            // READY, PLUGIN_DONE and ERROR each ask for the next job, so one scanner works through
            // jobs one after another. DATA alone sends nothing, because a bundle reports several
            // DATA messages before its PLUGIN_DONE.
            case "READY":
                {
                    if (!registredIdentities.Contains(identity))
                    {
                        registredIdentities.Add(identity);
                    }
                    await SendNextPluginToScanner(stream, identity);
                    break;
                }
            case "DATA":
                {
                    await ParsePluginScanDataFromScanner(payload, identity);
                    break;
                }
            case "PLUGIN_DONE":
                {
                    // For a bundle, PLUGIN_DONE is where it is counted and marked Scanned; a plain
                    // job was already handled on its DATA message.
                    if (IsCurrentPluginABundle(identity))
                    {
                        await SetBundleDone(identity);
                    }
                    await SendNextPluginToScanner(stream, identity);
                    break;
                }
            case "BUNDLE":
                {
                    // The flag makes later DATA messages carry the bundle name and raises the
                    // job's hang timeout to ten times the setting.
                    await SetCurrentPluginAsBundle(identity);
                    break;
                }
            case "ERROR":
                {
                    await ParseFailedPluginScanDataFromScanner(payload, identity);
                    await SendNextPluginToScanner(stream, identity);
                    break;
                }
            case "DONE":
                {
                    _logger.Log($"Scanner {identity} done", _loggerPrefix);
                    break;
                }
            default:
                {
                    _logger.LogWarning("Unknown payload from scanner: " + message, _loggerPrefix);
                    break;
                }

        }
    }

    /// <summary>
    /// Pops the next job under the scanner lock. If there is one, it becomes the slot's current
    /// job, is stamped with the slot's session and index, saved, and its path goes out in a SCAN
    /// message. If none is left, the footer shows a plugin another slot still works on and DONE is
    /// sent. A failed write is only logged; the job stays assigned, and the hang check deals with
    /// it later.
    /// </summary>
    private async Task SendNextPluginToScanner(NetworkStream stream, int identity)
    {
        PluginScanJob nextPlugin;

        await scannerDbSemaphore.WaitAsync();
        try
        {
            nextPlugin = await _scannerDatabaseService.PopNextPluginToScan();
        }
        finally
        {
            scannerDbSemaphore.Release();
        }

        if (nextPlugin != null)
        {
            _scanState.CurrentPlugin = Path.GetFileName(nextPlugin.PluginPath);
            UpdateTextOnUI();
            currentScanJobs[identity] = nextPlugin;
            // The session ties the job to this process run; HandleHangingJob uses it to tell a
            // live job from an orphaned one.
            nextPlugin.SessionId = scannerSessions.ContainsKey(identity) ? scannerSessions[identity] : Guid.Empty;
            nextPlugin.ScannerId = identity;

            await scannerDbSemaphore.WaitAsync();
            try
            {
                await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(nextPlugin);
            }
            finally
            {
                scannerDbSemaphore.Release();
            }

            ScannerMessage message = new ScannerMessage
            {
                Identity = identity,
                Header = "SCAN",
                Payload = nextPlugin.PluginPath
            };

            byte[] buffer = message.ToBuffer();
            try
            {
                await stream.WriteAsync(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error sending plugin to scanner {identity}: {ex.Message}", _loggerPrefix);
            }
            _logger.Log($"Sent plugin to scanner {identity}: {nextPlugin.PluginPath}", _loggerPrefix);
        }
        else
        {
            // ConcurrentDictionary enumeration order is not defined, so which running plugin is
            // shown can vary.
            foreach (var currentScanJob in currentScanJobs)
            {
                if (currentScanJob.Value != null && currentScanJob.Value.PluginPath != null)
                {
                    _scanState.CurrentPlugin = Path.GetFileName(currentScanJob.Value.PluginPath);
                    UpdateTextOnUI();
                    break;
                }
            }

            ScannerMessage message = new ScannerMessage
            {
                Identity = identity,
                Header = "DONE",
                Payload = ""
            };

            byte[] buffer = message.ToBuffer();
            try
            {
                await stream.WriteAsync(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error sending done to scanner {identity}: {ex.Message}", _loggerPrefix);
            }
        }
    }

    /// <summary>
    /// Deserializes one DATA payload, fills in the job's path and missing defaults, and queues it
    /// for ProcessScanAsync. Any exception, such as malformed JSON, is logged and the same payload
    /// is handed to ParseFailedPluginScanDataFromScanner for the current job.
    /// </summary>
    private async Task ParsePluginScanDataFromScanner(string pluginData, int id)
    {
        try
        {
            PluginScanJob currentScanJob;
            if (!currentScanJobs.TryGetValue(id, out currentScanJob) || currentScanJob == null)
            {
                _logger.LogError($"Error parsing plugin data from scanner: No current scan job for id {id}", _loggerPrefix);
                return;
            }
            PluginScanJob currentScanJobToProcess = currentScanJob.Clone();
            PluginScanData plugin = JsonConvert.DeserializeObject<PluginScanData>(pluginData);

            if (plugin == null)
            {
                return;
            }

            if (currentScanJobToProcess == null)
            {
                _logger.LogError($"Error parsing plugin data from scanner: No current scan job for id {id}", _loggerPrefix);
                return;
            }

            // A bundle job produces several DATA messages, one per contained plugin. Each result
            // is tagged with the bundle file name, but the counter and the Scanned status wait for
            // PLUGIN_DONE in SetBundleDone. A plain job is counted and marked Scanned on its single
            // DATA message.
            if (currentScanJobToProcess.IsBundle)
            {
                plugin.BundleName = Path.GetFileName(currentScanJobToProcess.PluginPath);
            }
            else
            {
                _scanState.ScannedCount++;
                currentScanJobToProcess.Status = ScanStatus.Scanned;
                currentScanJobToProcess.Timestamp = DateTime.UtcNow;

                await scannerDbSemaphore.WaitAsync();
                try
                {
                    await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(currentScanJobToProcess);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error updating plugin scan data status for " + currentScanJobToProcess.PluginPath + ": " + ex.Message, _loggerPrefix);
                }
                finally
                {
                    scannerDbSemaphore.Release();
                }

                TriggerScanCheck();
            }

            // The path comes from the job, so every result of a bundle points at the bundle's
            // path.
            plugin.PluginPath = currentScanJobToProcess.PluginPath;
            if (plugin.Parameters != null)
            {
                // Filled in so that later steps never meet a null default value.
                foreach (var parameter in plugin.Parameters.Where(p => p.DefaultValue == null))
                {
                    parameter.DefaultValue = "0.0";
                }
            }

            scannedPluginsQueue.Enqueue(plugin);
            TriggerQueueProcessing();
            _logger.Log($"Parsed plugin data from scanner: {plugin.Name} {plugin.Version} by {plugin.Vendor} ({plugin.Format})", _loggerPrefix);
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error parsing plugin data from scanner with size: {pluginData.Length} - {ex.Message}", _loggerPrefix);
            await ParseFailedPluginScanDataFromScanner(pluginData, id);
        }
    }

    /// <summary>
    /// Expects text of the form message, ": ", path. Example: "Load failed: /Plugins/Foo.vst3"
    /// gives error "Load failed" and name "Foo". Only the first two pieces are used. The slot's job
    /// object is changed directly, so the Exited handler and the hang check see ScannedWithError.
    /// Text without ": " throws and is logged without anything being queued or counted.
    /// </summary>
    private async Task ParseFailedPluginScanDataFromScanner(string pluginData, int id)
    {
        try
        {
            PluginScanJob currentScanJob;
            if (!currentScanJobs.TryGetValue(id, out currentScanJob) || currentScanJob == null)
            {
                _logger.LogError($"Error parsing failed plugin data: No current scan job for id {id}", _loggerPrefix);
                return;
            }
            string[] split = pluginData.Split(": ");

            PluginScanData plugin = new PluginScanData
            {
                PluginPath = currentScanJob.PluginPath,
                Name = Path.GetFileNameWithoutExtension(split[1]),
                ErrorMessage = split[0]
            };

            _scanState.FailedCount++;
            currentScanJob.Status = ScanStatus.ScannedWithError;
            currentScanJob.ErrorMessage = plugin.ErrorMessage;
            currentScanJob.Timestamp = DateTime.UtcNow;

            await scannerDbSemaphore.WaitAsync();
            try
            {
                await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(currentScanJob);
            }
            finally
            {
                scannerDbSemaphore.Release();
            }

            failedPluginsQueue.Enqueue(plugin);
            TriggerScanCheck();
            TriggerQueueProcessing();
            _logger.Log("Marked failed plugin " + plugin.PluginPath + ": " + plugin.ErrorMessage, _loggerPrefix);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error parsing failed plugin data from scanner: " + ex.Message + ". Data: " + pluginData, _loggerPrefix);
        }
    }

    /// <summary>
    /// Flags the slot's job as a bundle and saves it; a message for a slot without a job is
    /// ignored.
    /// </summary>
    private async Task SetCurrentPluginAsBundle(int id)
    {
        try
        {
            PluginScanJob currentScanJob;
            if (!currentScanJobs.TryGetValue(id, out currentScanJob) || currentScanJob == null)
                return;

            if (currentScanJob != null)
            {
                currentScanJob.IsBundle = true;
                await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(currentScanJob);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error setting plugin as bundle: " + ex.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// Counts the bundle once and marks it Scanned with a fresh timestamp; its contained results
    /// were queued earlier, one per DATA message.
    /// </summary>
    private async Task SetBundleDone(int id)
    {
        try
        {
            PluginScanJob currentScanJob;
            if (!currentScanJobs.TryGetValue(id, out currentScanJob) || currentScanJob == null)
                return;

            _scanState.ScannedCount++;

            if (currentScanJob != null)
            {
                currentScanJob.Status = ScanStatus.Scanned;
                currentScanJob.Timestamp = DateTime.UtcNow;

                await scannerDbSemaphore.WaitAsync();
                try
                {
                    await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(currentScanJob);
                }
                finally
                {
                    scannerDbSemaphore.Release();
                }

                TriggerScanCheck();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error setting bundle as done: " + ex.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// False for an unknown slot or a slot without a job.
    /// </summary>
    private bool IsCurrentPluginABundle(int id)
    {
        if (!currentScanJobs.TryGetValue(id, out PluginScanJob currentScanJob))
            return false;

        if (currentScanJob != null)
        {
            return currentScanJob.IsBundle;
        }
        return false;
    }

    /// <summary>
    /// Cancels the screenshot run, then each slot's token, kills live scanner processes, stops the
    /// listeners and last cancels the main and queue loops. An InvalidOperationException while
    /// killing ends the kill loop without logging; other errors are logged.
    /// </summary>
    public void StopScanning()
    {
        screenshotCancellationTokenSource?.Cancel();
        _screenshotProcess?.Kill();
        scannerCancellationTokenSources.ForEach(c => c.Cancel());

        if (scannerProcesses != null)
        {
            try
            {
                foreach (Process process in scannerProcesses.Values)
                {
                    if (process != null && !process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError("Error stopping scanner: " + ex.Message, _loggerPrefix);
            }
        }

        if (listeners != null)
        {
            foreach (TcpListener listener in listeners)
            {
                try
                {
                    listener?.Stop();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error stopping listener: " + ex.Message, _loggerPrefix);
                }
            }
        }

        _scannerTaskCancellationTokenSource.Cancel();
        _parseScannerCancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Changes the in-memory folder list only; GetPluginPaths reads it on the next pass.
    /// </summary>
    public void SetPluginLocation(string pluginLocation)
    {
        VST3pluginLocations.Add(pluginLocation);
    }

    public void RemovePluginLocation(string pluginLocation)
    {
        VST3pluginLocations.Remove(pluginLocation);
    }

    /// <summary>
    /// Looks the stored plugin up by name and format and returns its name, version and vendor, or
    /// null when there is none.
    /// </summary>
    public async Task<PluginInfo> TryGetPluginInfo(DeviceInfo deviceInfo)
    {
        Plugin scannedPlugin = await _profilesDatabaseService.GetPluginAsync(deviceInfo.Name, deviceInfo.Format);
        if (scannedPlugin != null)
        {
            return new PluginInfo
            {
                Name = scannedPlugin.Name,
                Version = scannedPlugin.Version,
                Vendor = scannedPlugin.Vendor
            };
        }
        return null;
    }

    /// <summary>
    /// Rebuilds pluginFiles from the configured folders. On Windows each *.vst3 file below a folder
    /// is taken; elsewhere each *.vst3 directory with a Contents folder, minus those nested in a
    /// .component bundle's resources, plus the Audio Unit list printed by AULister in the program
    /// directory. With no folders configured it returns at once, leaving pluginFiles untouched and
    /// skipping the AU list too.
    /// </summary>
    public async Task GetPluginPaths()
    {
        if (VST3pluginLocations.Count == 0)
        {
            return;
        }

        try
        {
            Dictionary<string, string> files = new Dictionary<string, string>();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) // Windows
            {
                foreach (var directory in VST3pluginLocations)
                {
                    // Missing folders are skipped rather than treated as errors.
                    if (!Directory.Exists(directory)) continue;

                    List<string> pluginPaths = _fileSystemHelper.GetFiles(directory, "*.vst3", SearchOption.AllDirectories);

                    foreach (string pluginPath in pluginPaths)
                    {
                        try
                        {
                            string pluginVersion = GetVersion(pluginPath);
                            // TryAdd keeps the first entry when two folders yield the same path.
                            files.TryAdd(pluginPath, pluginVersion);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            else // Mac
            {
                foreach (var directory in VST3pluginLocations)
                {
                    if (!Directory.Exists(directory)) continue;

                    string[] pluginPaths = _fileSystemHelper.GetDirectories(directory, "*.vst3", SearchOption.AllDirectories)
                            .Where(dir => Directory.Exists(Path.Combine(dir, "Contents")))
                            .ToArray();


                    foreach (string pluginPath in pluginPaths)
                    {
                        try
                        {
                            string pluginVersion = GetVersion(pluginPath);
                            // Add throws for a path seen before; the catch skips it, so the first
                            // version found stays.
                            files.Add(pluginPath, pluginVersion);
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }

                List<string> filesToRemove = new List<string>();
                foreach (var file in files)
                {
                    // A .vst3 nested in a .component bundle's resources is dropped from the list.
                    if (file.Key.EndsWith(".vst3") && file.Key.Contains(".component/Contents/Resources"))
                    {
                        filesToRemove.Add(file.Key);
                    }
                }

                foreach (string fileToRemove in filesToRemove)
                {
                    files.Remove(fileToRemove);
                }

                string auListerPath = Path.Combine(AppDataHelper.GetProgramDirectory(), "AULister");
                if (File.Exists(auListerPath))
                {
                    using Process auListerProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = auListerPath,
                            RedirectStandardOutput = true,
                            RedirectStandardError = false,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };

                    auListerProcess.Start();
                    // Output is read to the end before waiting for exit, so the child cannot block
                    // on a full pipe.
                    string output = await auListerProcess.StandardOutput.ReadToEndAsync();
                    await auListerProcess.WaitForExitAsync();
                    string[] outputLines = output.Split('\n');

                    foreach (string line in outputLines)
                    {
                        if (!string.IsNullOrWhiteSpace(line) && line.StartsWith(AU_PREFIX))
                        {
                            string[] parts = line.Split('|');
                            string auIdentifier = parts[0];
                            string auVersion = parts.Length > 1 ? parts[1] : null;
                            
                            files.TryAdd(auIdentifier, auVersion);
                        }
                    }
                }
                else
                {
                    _logger.LogError("AULister not found", _loggerPrefix);
                }
            }

            // The key is 0 for names starting with a knownBundles prefix and 1 for others, so
            // OrderBy puts prefixed names first and Reverse moves them to the end. Example:
            // [A.vst3, B.vst3 with a prefix] sorts to [B, A] and reverses to [A, B].
            List<KeyValuePair<string, string>> sortedFiles = files.OrderBy(f => knownBundles.Any(k => Path.GetFileName(f.Key).StartsWith(k)) ? 0 : 1).ToList();
            sortedFiles.Reverse();

            // The same bag instance is emptied and refilled; a null version is stored as an empty
            // string.
            pluginFiles.Clear();
            foreach (var pluginPath in sortedFiles)
            {
                try
                {
                    pluginFiles.Add(new PluginFile
                    {
                        Path = pluginPath.Key,
                        Version = pluginPath.Value ?? string.Empty
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error adding plugin file " + pluginPath.Key + ": " + ex.Message, _loggerPrefix);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error scanning plugins: " + ex.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// Tries the bundle's Info.plist, then its module info, then, on Windows only, the binary
    /// itself; the first non-null value wins. Returns an empty string when all of them fail or any
    /// throws.
    /// </summary>
    private string GetVersion(string pluginPath)
    {
        try
        {
            string version = 
                PluginFileVersionHelper.TryGetVersionFromInfoPlist(pluginPath) ??
                PluginFileVersionHelper.TryGetVersionFromModuleInfo(pluginPath) ??
                (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? PluginFileVersionHelper.TryGetVersionFromWindowsBinary(pluginPath)
                    : null);

            return version ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public List<string> GetRemovedPlugins(List<string> pluginPaths, List<string> existingAUPaths)
    {
        List<string> removedPlugins = new List<string>();
        foreach (string path in pluginPaths)
        {
            if (!File.Exists(path) && !Directory.Exists(path) && !path.StartsWith(AU_PREFIX))
            {
                removedPlugins.Add(path);
            }
            else if (path.StartsWith(AU_PREFIX) && existingAUPaths.Count > 0 && !existingAUPaths.Contains(path))
            {
                removedPlugins.Add(path);
            }
        }
        return removedPlugins;
    }

    /// <summary>
    /// Repeated calls do nothing after the first one. The static database locks are shared with
    /// every other instance, so they are left undisposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        // StopScanning runs first, so processes and loops are told to stop while their tokens and
        // signals still exist.
        StopScanning();
        
        _scannerTaskCancellationTokenSource?.Dispose();
        _parseScannerCancellationTokenSource?.Dispose();
        screenshotCancellationTokenSource?.Dispose();
        _uiUpdateSignal?.Dispose();
        _workAvailableSignal?.Dispose();
        _queueProcessingSignal?.Dispose();
        
        foreach (CancellationTokenSource cts in scannerCancellationTokenSources)
        {
            cts?.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Stops all scanners, calls ResetAllPlugins on the scanner database, zeroes the counters and
    /// wakes the main loop, which starts processes for whatever is then queued.
    /// _scanCompletionHandled is left as it is.
    /// </summary>
    public async Task RescanPlugins()
    {
        scannerCancellationTokenSources.ForEach(c => c.Cancel());

        // As in KillScanner, the jobs are cleared before the kill, so the Exited handlers find no
        // job and leave the jobs reset below alone.
        foreach (int scannerIndex in currentScanJobs.Keys)
        {
            currentScanJobs[scannerIndex] = null;
        }

        foreach (Process process in scannerProcesses.Values)
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
            }
        }

        await _scannerDatabaseService.ResetAllPlugins();

        PluginScanTextUpdated?.Invoke(this, "Plugin scan starting...");
        _scanState.FailedCount = 0;
        _scanState.ScannedCount = 0;
        _scanState.CurrentPlugin = "";
        _scanState.State = ScannerState.Scanning;
        TriggerScanCheck();
    }

    public async Task RescanFailedPlugins()
    {
        // Both ScannedWithError and ParsedWithError jobs go back to Queued. ScannedCount is kept, because
        // successful jobs are not rescanned.
        await _scannerDatabaseService.BulkChangePluginScanStatusAsync(ScanStatus.ScannedWithError, ScanStatus.Queued);
        await _scannerDatabaseService.BulkChangePluginScanStatusAsync(ScanStatus.ParsedWithError, ScanStatus.Queued);
        PluginScanTextUpdated?.Invoke(this, "Plugin scan starting...");
        _scanState.FailedCount = 0;
        _scanState.CurrentPlugin = "";
        _scanState.State = ScannerState.Scanning;
        TriggerScanCheck();
    }

    public async Task RescanSinglePlugin(int pluginId)
    {
        Plugin plugin = await _profilesDatabaseService.GetPluginAsync(pluginId);
        if (plugin == null)
        {
            return;
        }

        PluginScanJob pluginScanJob = await _scannerDatabaseService.GetPluginScanJobByPath(plugin.Path);
        if (pluginScanJob == null)
        {
            return;
        }

        // The counter that held this plugin is decremented, so it is counted again once the rescan
        // finishes: FailedCount for ScannedWithError and ParsedWithError, ScannedCount for anything else.
        if (pluginScanJob.Status == ScanStatus.ScannedWithError || pluginScanJob.Status == ScanStatus.ParsedWithError)
        {
            _scanState.FailedCount--;
        }
        else
        {
            _scanState.ScannedCount--;
        }
        
        pluginScanJob.Status = ScanStatus.Queued;
        await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(pluginScanJob);
        _scanState.CurrentPlugin = Path.GetFileName(pluginScanJob.PluginPath);
        // Rescan state makes the footer show this plugin's name, and StartScannersForAvailableJobs
        // keeps that state while it starts a process.
        _scanState.State = ScannerState.Rescan;
        TriggerUIUpdate();
        TriggerScanCheck();
    }

    /// <summary>
    /// Works like the id overload, but ScannedCount is decremented whatever the job's status was,
    /// and CurrentPlugin is cleared, so the footer shows the rescan text without a name.
    /// </summary>
    public async Task RescanSinglePlugin(string pluginName)
    {
        Plugin plugin = await _profilesDatabaseService.GetPluginAsync(pluginName);
        if (plugin == null)
        {
            return;
        }

        PluginScanJob pluginScanJob = await _scannerDatabaseService.GetPluginScanJobByPath(plugin.Path);
        if (pluginScanJob == null)
        {
            return;
        }

        pluginScanJob.Status = ScanStatus.Queued;
        await _scannerDatabaseService.UpdatePluginScanDataStatusAndError(pluginScanJob);
        _scanState.ScannedCount--;
        _scanState.CurrentPlugin = "";
        _scanState.State = ScannerState.Rescan;
        TriggerUIUpdate();
        TriggerScanCheck();
    }

    /// <summary>
    /// Runs the scanner executable for one plugin, waits for it, then loads the image it leaves in
    /// the working directory. The arguments follow StartScanner's order with 99 and 0 in the index
    /// and port positions, plus the plugin path and name; ArgumentList quotes each one. Returns
    /// false when the start fails or the result is Failed.
    /// </summary>
    public async Task<bool> CreateScreenshot(int pluginId)
    {
        Plugin plugin = await _profilesDatabaseService.GetPluginAsync(pluginId);
        if (plugin == null)
        {
            return false;
        }

        string[] arguments = { DataLocationHelpers.GetWorkingDirectory(), "99", "0", plugin.Path ?? string.Empty, plugin.Name ?? string.Empty };
        var scannerName = "PluginScanner.exe";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            scannerName = Path.Join(AppDataHelper.GetProgramDirectory(), "PluginScanner.app", "Contents", "MacOS", "PluginScanner");
        }

        // Only one screenshot run is kept; one still running is killed before the new one starts.
        if (_screenshotProcess != null && !_screenshotProcess.HasExited)
        {
            _screenshotProcess.Kill();
        }

        _screenshotProcess = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = scannerName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = false
            }
        };

        foreach (string argument in arguments)
        {
            _screenshotProcess.StartInfo.ArgumentList.Add(argument);
        }

        try
        {
            _screenshotProcess.Start();
            // Standard output is drained (and dropped) in the background, so the scanner never
            // blocks on a full pipe; standard error is read to the end before waiting for exit.
            _screenshotProcess.BeginOutputReadLine();
            string error = await _screenshotProcess.StandardError.ReadToEndAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error starting screenshot process: " + ex.Message, "");
            return false;
        }

        CancellationToken screenshotCancellationToken = screenshotCancellationTokenSource.Token;
        // If StopScanning has cancelled the token, WaitForExitAsync throws
        // OperationCanceledException to the caller.
        await _screenshotProcess.WaitForExitAsync(screenshotCancellationToken);

        ParseScreenshotResult result = ParseScreenshotResult.Failed;
        try
        {
            result = await LoadAndParseScreenshot(plugin);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error loading and parsing screenshot: " + ex.Message, "");
        }

        PluginDataUpdated?.Invoke(this, (plugin, result == ParseScreenshotResult.ParsedWithScreenshotUpdate));
        return result != ParseScreenshotResult.Failed;
    }

    /// <summary>
    /// Reads and deletes screenshot_&lt;name&gt;.png, shrinks it to fit MAX_SCREENSHOT_DIMENSION,
    /// stores it as the plugin's image, takes the plugin's two colors from it, draws it onto a
    /// generated gradient background and copies image, background and colors to other-format
    /// entries of the same name and vendor. Each step saves before the next, so a later failure
    /// leaves earlier changes in place.
    /// </summary>
    public async Task<ParseScreenshotResult> LoadAndParseScreenshot(Plugin plugin)
    {
        string workingDirectory = DataLocationHelpers.GetWorkingDirectory();

        string screenshotPath = Path.Combine(workingDirectory, "screenshot_" + plugin.Name + ".png");
        if (!File.Exists(screenshotPath))
        {
            _logger.LogError("Screenshot not found: " + screenshotPath, "");
            return ParseScreenshotResult.Failed;
        }

        byte[] screenshotData;
        try
        {
            screenshotData = File.ReadAllBytes(screenshotPath);
            // Deleted right after reading, so a later run cannot pick up this file again.
            File.Delete(screenshotPath);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error loading screenshot: " + ex.Message, "");
            return ParseScreenshotResult.Failed;
        }

        try
        {
            using (var image = new MagickImage(screenshotData))
            {
                uint width = image.Width;
                uint height = image.Height;

                // Example: 2400x1600 gives scale 0.5 and 1200x800. Only a resized image is
                // re-encoded as PNG; one within the limit keeps its original bytes.
                if (height > MAX_SCREENSHOT_DIMENSION || width > MAX_SCREENSHOT_DIMENSION)
                {
                    float scale = 1.0f;

                    if (width > MAX_SCREENSHOT_DIMENSION || height > MAX_SCREENSHOT_DIMENSION)
                    {
                        scale = (float)MAX_SCREENSHOT_DIMENSION / Math.Max(width, height);
                    }

                    // The casts truncate: 1300x700 gives scale 1200/1300 and a height of 646.15,
                    // stored as 646.
                    uint newWidth = (uint)(width * scale);
                    uint newHeight = (uint)(height * scale);

                    image.Resize(newWidth, newHeight);

                    screenshotData = image.ToByteArray(MagickFormat.Png);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error resizing screenshot: " + ex.Message, "");
            return ParseScreenshotResult.Failed;
        }

        try
        {
            // The old image row is deleted before the new one is attached, so the plugin keeps a
            // single image.
            Image alreadyExistingImage = await _profilesDatabaseService.GetImageAsync(plugin.Id);
            if (alreadyExistingImage != null)
            {
                await _profilesDatabaseService.DeleteImageAsync(alreadyExistingImage);
            }

            Image image = new Image
            {
                ImageData = screenshotData
            };

            plugin.Image = image;

            await _profilesDatabaseService.UpdatePluginAsync(plugin);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error saving screenshot to plugin: " + ex.Message, "");
            return ParseScreenshotResult.Failed;
        }

        try
        {
            using SKBitmap screenshotBitmap = SKBitmap.Decode(screenshotData);
            // Colors are taken from the same bytes that were stored, resized or not.
            var (primaryColor, secondaryColor) = ColorExtractor.ExtractPrimaryAndSecondaryColors(screenshotBitmap);
            plugin.PrimaryColor = ColorConverter.ConvertColorToUint(primaryColor);
            plugin.SecondaryColor = ColorConverter.ConvertColorToUint(secondaryColor);
            await _profilesDatabaseService.UpdatePluginAsync(plugin);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error extracting colors from screenshot: " + ex.Message, "");
            return ParseScreenshotResult.Failed;
        }

        // DrawImageOnBackground draws on the background it is given and returns it, so disposing
        // backgroundGradientImage also releases backgroundImage.
        using MagickImage backgroundGradientImage = _backgroundImageGeneratorService.GetBackgroundGradients();
        using MagickImage screenshotImage = new MagickImage(screenshotData);
        MagickImage backgroundImage = _backgroundImageGeneratorService.DrawImageOnBackground(backgroundGradientImage, screenshotImage);
        // The composed background is stored as JPEG.
        byte[] backgroundImageData = backgroundImage.ToByteArray(MagickFormat.Jpeg);

        ParseScreenshotResult result = ParseScreenshotResult.Failed;
        BackgroundImage existingBackgroundImage = null;

        // An id above the default count is this plugin's own background and is updated in place
        // (ParsedWithScreenshotUpdate); a default id gets a new background row that the plugin
        // then points to (Parsed).
        if (plugin.BackgroundImageId > NUMBER_OF_DEFAULT_BACKGROUND_IMAGES)
        {
            existingBackgroundImage = await _profilesDatabaseService.GetBackgroundImageAsync(plugin.BackgroundImageId);
        }

        if (existingBackgroundImage != null)
        {
            existingBackgroundImage.ImageData = backgroundImageData;
            await _profilesDatabaseService.UpdateBackgroundImageAsync(existingBackgroundImage);
            result = ParseScreenshotResult.ParsedWithScreenshotUpdate;
        }
        else
        {
            BackgroundImage backgroundImageObject = new BackgroundImage
            {
                ImageData = backgroundImageData
            };

            await _profilesDatabaseService.SaveBackgroundImageAsync(backgroundImageObject);

            plugin.BackgroundImageId = (uint)backgroundImageObject.Id;
            await _profilesDatabaseService.UpdatePluginAsync(plugin);
            result = ParseScreenshotResult.Parsed;
        }

        // Other formats of the same plugin get their own copies of screenshot and background plus
        // the same colors, with the same default-id rule deciding between update and new row; each
        // is saved once at the end of its turn.
        List<Plugin> otherPlugins = await _profilesDatabaseService.GetOtherFormatPluginsAsync(plugin.Name, plugin.Vendor, plugin.Format);
        foreach (Plugin otherPlugin in otherPlugins)
        {
            Image alreadyExistingImage = await _profilesDatabaseService.GetImageAsync(otherPlugin.Id);
            if (alreadyExistingImage != null)
            {
                await _profilesDatabaseService.DeleteImageAsync(alreadyExistingImage);
            }

            Image otherImage = new Image
            {
                ImageData = screenshotData
            };

            existingBackgroundImage = null;

            if (otherPlugin.BackgroundImageId > NUMBER_OF_DEFAULT_BACKGROUND_IMAGES)
            {
                existingBackgroundImage = await _profilesDatabaseService.GetBackgroundImageAsync(otherPlugin.BackgroundImageId);
            }

            if (existingBackgroundImage != null)
            {
                existingBackgroundImage.ImageData = backgroundImageData;
                await _profilesDatabaseService.UpdateBackgroundImageAsync(existingBackgroundImage);
            }
            else
            {
                BackgroundImage otherBackground = new BackgroundImage
                {
                    ImageData = backgroundImageData
                };

                await _profilesDatabaseService.SaveBackgroundImageAsync(otherBackground);
                otherPlugin.BackgroundImageId = (uint)otherBackground.Id;
            }
            otherPlugin.Image = otherImage;
            otherPlugin.PrimaryColor = plugin.PrimaryColor;
            otherPlugin.SecondaryColor = plugin.SecondaryColor;

            await _profilesDatabaseService.UpdatePluginAsync(otherPlugin);
        }

        return result;
    }

    /// <summary>
    /// True from the start until the first completion is handled, and only in Scanning state; a
    /// Rescan state reports false.
    /// </summary>
    public bool IsInitialScanningRunning()
    {
        return !_scanCompletionHandled && _scanState.State == ScannerState.Scanning;
    }

    /// <summary>
    /// Loads an image from the program's Resources folder, re-encodes it as JPEG and saves it as a
    /// background row. A missing or unreadable file throws to the caller.
    /// </summary>
    private async Task CreateDefaultBackground(string backgroundImageName)
    {
        string defaultBackgroundFile = Path.Join(AppDataHelper.GetProgramDirectory(), "Resources", backgroundImageName);
        using FileStream defaultBackgroundStream = File.OpenRead(defaultBackgroundFile);
        using var defaultBackgroundMagickImage = new MagickImage(defaultBackgroundStream);
        byte[] imageData = defaultBackgroundMagickImage.ToByteArray(MagickFormat.Jpeg);

        BackgroundImage defaultBackgroundImage = new BackgroundImage
        {
            ImageData = imageData
        };

        await _profilesDatabaseService.SaveBackgroundImageAsync(defaultBackgroundImage);
    }
}
