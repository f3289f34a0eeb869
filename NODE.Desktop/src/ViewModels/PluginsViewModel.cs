/*
 * Backs the plug-in browser tab. It reads plug-in cards, vendors and categories from the database
 * and wraps each card in a PluginViewModel. The cards are filtered by type, format, vendor,
 * category and search text, sorted by name, and packed into rows of three for the view. Scanner
 * events trigger reloads, and cloud-sync events refresh the sync status of a single card. Clicking
 * a card looks up that plug-in's default profile and raises PluginSelectedEvent with it. The
 * rescan commands ask for confirmation in a dialog and dim the window while it is open.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Infrastructure.Services;
using NODE.Desktop.Views;

namespace NODE.Desktop.ViewModels;

public partial class PluginsViewModel : TabViewModelBase
{
    private readonly ILoggerService _loggerService;
    private readonly ISqliteNodeDatabaseService _profilesDatabaseService;
    private readonly PluginScannerService _pluginScannerService;
    private readonly ICloudSyncService _cloudSyncService;
    private readonly string _loggerPrefix = "PLUGINSVM";

    [ObservableProperty] private bool isPluginDetailsVisible = false;

    /// <summary>
    /// Full, unfiltered set of card view models. LoadPlugins replaces it as a whole and compares
    /// its Count with the database count to decide whether to reload.
    /// </summary>
    private List<PluginViewModel> _plugins = new List<PluginViewModel>();
    /// <summary>
    /// Subset of _plugins that passes Filter, sorted by name and updated in place by FilterChanged.
    /// It is a plain List, so the view sees changes only through PluginRows.
    /// </summary>
    public List<PluginViewModel> FilteredPlugins { get; set; } = new List<PluginViewModel>();
    /// <summary>
    /// Rebuilt from scratch on every FilterChanged. Each row holds up to three plug-ins, and only
    /// the last row can have empty slots.
    /// </summary>
    public ObservableCollection<PluginRowViewModel> PluginRows { get; set; } = new ObservableCollection<PluginRowViewModel>();
    
    public ObservableCollection<string> SortOptionsVendor { get; set; } = new ObservableCollection<string>();
    public ObservableCollection<string> SortOptionsCategory { get; set; } = new ObservableCollection<string>();
    
    
    /// <summary>
    /// Matched case-insensitively against each plug-in's name or vendor. A null or whitespace value
    /// disables the text filter.
    /// </summary>
    [ObservableProperty] private string? searchText;
    [ObservableProperty] private PluginDetailsViewModel pluginDetailsVM;

    [ObservableProperty] private bool showEffects = true;
    [ObservableProperty] private bool showInstruments = true;
    [ObservableProperty] private bool showFailedPlugins = false;
    [ObservableProperty] private bool showDAWNativePlugins = false;
    [ObservableProperty] private bool showVST3Plugins = true;
    [ObservableProperty] private bool showAUPlugins = true;
    /// <summary>
    /// Set to true in the constructor only when running on macOS.
    /// </summary>
    [ObservableProperty] private bool showPluginFormatsSelector = false;

    public IRelayCommand ScanPluginsCommand { get; }
    public IRelayCommand RescanFailedPluginsCommand { get; }
    
    public event EventHandler<Profile>? PluginSelectedEvent;
    public event EventHandler<(Plugin plugin, bool pluginUpdated)>? PluginDataUpdatedEvent;

    /// <summary>
    /// Set only while a click is being handled; PluginSelected clears it again once a profile
    /// lookup has completed.
    /// </summary>
    public PluginRowViewModel? SelectedRow { get; set; }
    public PluginViewModel? SelectedPlugin { get; set; }
    
    /// <summary>
    /// A null or "None" value means no vendor or category filter. These are plain properties, so
    /// setting them does not refilter until FilterChanged is called.
    /// </summary>
    public string? SelectedSortOptionVendor { get; set; }
    public string? SelectedSortOptionCategory { get; set; }

    [ObservableProperty] private OptionDialogViewModel optionDialogVM;

    /// <summary>
    /// Set together with WindowOnTopOpacity through ChangeShowWindowOnTop.
    /// </summary>
    [ObservableProperty] private bool showWindowOnTop = false;
    [ObservableProperty] private float windowOnTopOpacity = 0.0f;
    [ObservableProperty] private double scrollOffset = 0;    
    
    public PluginsViewModel(ILoggerService loggerService, ISqliteNodeDatabaseService profilesDatabaseService, PluginScannerService pluginScannerService, ICloudSyncService cloudSyncService)
    {
        Title = "Plugins";
        _loggerService = loggerService;
        _profilesDatabaseService = profilesDatabaseService;
        _pluginScannerService = pluginScannerService;
        // Runs when the initial scan finishes; LoadPlugins still skips the reload if the count is
        // unchanged. The scanner raises it on its own thread, so the reload runs on the UI thread.
        _pluginScannerService.InitialScanningDone += async (s, plugin) => await Dispatcher.UIThread.InvokeAsync(() => LoadPlugins());
        // A rescan can replace a plug-in without changing the count, so each stored plug-in reloads all cards.
        _pluginScannerService.PluginAddedToDatabase += async (s, e) => await Dispatcher.UIThread.InvokeAsync(() => LoadPlugins(true));
        // Forwards the scanner's data updates unchanged, with this view model as the sender.
        _pluginScannerService.PluginDataUpdated += (s, eventArgs) =>
        {
            PluginDataUpdatedEvent?.Invoke(this, eventArgs);
        };
        _cloudSyncService = cloudSyncService;
        // A sync only refreshes the status of the matching card rather than reloading the whole
        // list.
        _cloudSyncService.PluginSynced += OnPluginSynced;

        PluginDetailsVM = new PluginDetailsViewModel();
        PluginDetailsVM.CloseViewEvent += (o, args) => IsPluginDetailsVisible = false;

        ScanPluginsCommand = new RelayCommand(ScanPluginsDialog);
        RescanFailedPluginsCommand = new RelayCommand(RescanFailedPlugins);

        // Started without awaiting because a constructor cannot await. If the database holds zero
        // plug-ins, the count matches the empty list and nothing loads, so the sort options stay
        // empty.
        var task = LoadPlugins();

        // Placeholder dialog so that OptionDialogVM is non-null before either rescan command
        // replaces it.
        OptionDialogVM = new OptionDialogViewModel("","","Yes","No");

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            ShowPluginFormatsSelector = true;
    }

    
    /// <summary>
    /// The reload is not awaited, so the returned task completes before the reload does. Plug-ins
    /// are reloaded only if the stored count has changed.
    /// </summary>
    public async Task TabSelected()
    {
        LoadPlugins();
    }

    /// <summary>
    /// Resolves the clicked card to its plug-in's default profile, raises PluginSelectedEvent with
    /// that profile, and clears both the row and the local selection.
    /// </summary>
    public async Task PluginSelected()
    {
        if (SelectedRow != null)
        {
            SelectedPlugin = SelectedRow.SelectedPlugin;

            if (SelectedPlugin != null)
            {
                // Get updated plugin from database (in case it was deleted from profile)
                var pluginId = SelectedPlugin.GetPluginId();
                // Re-reads the plug-in by id. If it no longer exists, the method returns without
                // raising the event.
                var plugin = await _profilesDatabaseService.GetPluginById(pluginId);
                if (plugin == null)
                    return;

                // When a plug-in has no default profile, no event is raised, but the selection is
                // still cleared below.
                var profile = await _profilesDatabaseService.GetDefaultProfileForPlugin(plugin.Id);
                
                SelectedPlugin = null;

                if (profile != null)
                {
                    PluginSelectedEvent?.Invoke(this, profile);
                }
                
                // Clears the row's own selection as well as this view model's, since the row keeps
                // its own SelectedPlugin.
                if (SelectedRow != null)
                    SelectedRow.SelectedPlugin = null;
                
                SelectedRow = null;
                SelectedPlugin = null;
            }
        }
    }

    public async Task LoadPlugins(bool reloadAll = false)
    {
        var pluginsCount = await _profilesDatabaseService.GetNumberOfPlugins();
        // Unless reloadAll is set, plugins are reloaded only when the stored count differs from
        // the loaded list, so a change that keeps the same count leaves the current cards in place.
        if (!reloadAll && _plugins.Count == pluginsCount)
            return;

        // The leading "None" entry is the value that Filter treats as "no filter".
        var vendorsOrdered = new List<string>() { "None" };
        var categoriesOrdered = new List<string>() { "None" };
        vendorsOrdered.AddRange(await _profilesDatabaseService.GetVendorsOrderedAsync());
        var allCategories = await _profilesDatabaseService.GetCategoriesOrderedAsync();
        // TallavikCategories are listed before the remaining categories, which are written the
        // way the cards show them ("Fx | Delay"), since Filter compares with the card's Category.
        categoriesOrdered.AddRange(allCategories.TallavikCategories);
        categoriesOrdered.AddRange(allCategories.Categories.Select(c => string.Join(" | ", c.Split("|"))));
        
        SortOptionsVendor = new ObservableCollection<string>(vendorsOrdered);
        SortOptionsCategory = new ObservableCollection<string>(categoriesOrdered);
        OnPropertyChanged(nameof(SortOptionsVendor));
        OnPropertyChanged(nameof(SortOptionsCategory));
        
        var values = await _profilesDatabaseService.GetPluginCardsAsync();
        // The cards are built into a new list, so reloads that overlap don't add the same plug-in twice.
        var plugins = new List<PluginViewModel>();
        foreach (var pluginCardInfo in values)
        {
            // Issues one sync-status query per card, awaited one after another.
            var pluginSyncStatus = await _profilesDatabaseService.GetPluginSyncStatusAsync(pluginCardInfo.Id);
            var pluginVM = new PluginViewModel(pluginCardInfo, pluginSyncStatus, _pluginScannerService, _cloudSyncService, _profilesDatabaseService, PluginDetailsVM, this);
            plugins.Add(pluginVM);
        }
        _plugins = plugins;

        FilterChanged();
    }

    public void FilterChanged()
    {
        // A deferred query, so every Contains call and the foreach below re-run Filter over the
        // whole of _plugins.
        var filtered = _plugins.Where(Filter);
        
        try
        {
            // Remove filtered
            for (var i = FilteredPlugins.Count - 1; i >= 0; i--)
                if (!filtered.Contains(FilteredPlugins[i]))
                    FilteredPlugins.RemoveAt(i);
        }
        catch (Exception e)
        {
            _loggerService.LogError(e.Message, _loggerPrefix);
        }

        try
        {
            // Add filtered
            foreach (var plugin in filtered)
                if (!FilteredPlugins.Contains(plugin))
                    FilteredPlugins.Add(plugin);
        }
        catch (Exception e)
        {
            _loggerService.LogError(e.Message, _loggerPrefix);
        }

        try
        {
            // Sort
            FilteredPlugins.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            PluginRows.Clear();
            // With 7 filtered plug-ins, rows start at i = 0, 3 and 6, giving 3 rows. The last row
            // holds only the seventh plug-in, with second and third set to null.
            for (var i = 0; i < FilteredPlugins.Count; i += 3)
            {
                var first = FilteredPlugins[i];
                var second = i + 1 < FilteredPlugins.Count ? FilteredPlugins[i + 1] : null;
                var third = i + 2 < FilteredPlugins.Count ? FilteredPlugins[i + 2] : null;

                // The null-forgiving operators pass null into the empty slots of the last row.
                var row = new PluginRowViewModel(first, second!, third!);
                // Each new row gets its own handler, which records the sending row as SelectedRow
                // before starting PluginSelected without awaiting it.
                row.PluginSelected += (sender, args) =>
                {
                    SelectedRow = sender as PluginRowViewModel;
                    PluginSelected();
                };
            
                PluginRows.Add(row);
            }
        }
        catch (Exception e)
        {
            _loggerService.LogError(e.Message, _loggerPrefix);
        }
        
    }

    /// <summary>
    /// Each check can exclude the plug-in, and the text search is applied only after all the
    /// toggle, vendor and category checks pass.
    /// </summary>
    private bool Filter(PluginViewModel plugin)
    {
        if (!ShowEffects && plugin.Type == PluginType.Effect)
            return false;
        if (!ShowInstruments && plugin.Type == PluginType.Instrument)
            return false;
        if (!ShowFailedPlugins && plugin.FailedPlugin)
            return false;
        if (!ShowDAWNativePlugins && plugin.Format == PluginFormat.ABLETON_INTERNAL)
            return false;
        if (!ShowAUPlugins && plugin.Format == PluginFormat.AU)
            return false;
        if (!ShowVST3Plugins && plugin.Format == PluginFormat.VST3)
            return false;
        if (SelectedSortOptionVendor != null && SelectedSortOptionVendor != "None" && plugin.Vendor != SelectedSortOptionVendor)
            return false;
        // Exact string match against the card's Category, which is why LoadPlugins writes the
        // category options in the card's form.
        if (SelectedSortOptionCategory != null && SelectedSortOptionCategory != "None" &&  plugin.Category != SelectedSortOptionCategory)
            return false;
        if (string.IsNullOrWhiteSpace(SearchText))
            return true;
        
        // For example, "rev" matches a plug-in named "Reverb" or a vendor containing "Rev".
        return plugin.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) || plugin.Vendor.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    private async Task ScanPlugins()
    {
        await _pluginScannerService.RescanPlugins();
    }
    
    private async Task ScanFailedPlugins()
    {
        await _pluginScannerService.RescanFailedPlugins();
    }

    
    /// <summary>
    /// Builds a new dialog view model each time, so handlers attached to earlier dialogs never fire
    /// for this one. "Yes" hides the overlay and starts the full rescan on a thread-pool task
    /// without awaiting it. The card list is then updated through the scanner's events.
    /// </summary>
    private void ScanPluginsDialog()
    {
        OptionDialogVM = new OptionDialogViewModel("Rescan plugins", "Are you sure you want to rescan all plugins?", "Yes", "No");
        var view = new OptionDialog() { DataContext = OptionDialogVM };
        
        OptionDialogVM.Option2Event += (sender, args) =>
        {
            ChangeShowWindowOnTop(false);
        };
        
        OptionDialogVM.Option1Event += (sender, args) =>
        {
            ChangeShowWindowOnTop(false);
            Task task = Task.Run(ScanPlugins);
        };

        OptionDialogVM.Show(true);
        ChangeShowWindowOnTop(true);
    }

    private void RescanFailedPlugins()
    {
        // Same confirmation flow as ScanPluginsDialog, but "Yes" rescans only the plug-ins that
        // failed.
        OptionDialogVM = new OptionDialogViewModel("Rescan failed plugins", "Are you sure you want to rescan all failed plugins?", "Yes", "No");
        var view = new OptionDialog() { DataContext = OptionDialogVM };

        OptionDialogVM.Option2Event += (sender, args) =>
        {
            ChangeShowWindowOnTop(false);
        };
        
        OptionDialogVM.Option1Event += (sender, args) =>
        {
            ChangeShowWindowOnTop(false);
            Task task = Task.Run(ScanFailedPlugins);
        };

        OptionDialogVM.Show(true);
        ChangeShowWindowOnTop(true);
    }

    /// <summary>
    /// Shows or hides the dimming overlay behind a dialog: 0.75 opacity while shown, fully
    /// transparent when hidden.
    /// </summary>
    public void ChangeShowWindowOnTop(bool show)
    {
        if (show)
        {
            WindowOnTopOpacity = 0.75f;
            ShowWindowOnTop = true;
        }
        else
        {
            WindowOnTopOpacity = 0.0f;
            ShowWindowOnTop = false;
        }
    }

    /// <summary>
    /// This is an async void event handler, so the try/catch is what logs failures; nothing awaits
    /// this method to observe them. A plug-in id with no loaded card is ignored.
    /// </summary>
    private async void OnPluginSynced(object? sender, int pluginId)
    {
        try
        {
            var pluginVM = _plugins.FirstOrDefault(p => p.GetPluginId() == pluginId);
            if (pluginVM != null)
            {
                var syncStatus = await _profilesDatabaseService.GetPluginSyncStatusAsync(pluginId);
                var hasAutoGeneratedProfile = await _profilesDatabaseService.PluginHasAutoGeneratedProfile(pluginId);
                pluginVM.UpdateSyncStatus(syncStatus, hasAutoGeneratedProfile);
            }
        }
        catch (Exception e)
        {
            _loggerService.LogError(e.Message, _loggerPrefix);
        }
    }
}
