/*
 * Backs the Profiles tab: it loads a plug-in profile's pages, parameters and sibling profiles from
 * the database service, lets the user pick a parameter mapping and its control behavior, and
 * saves, exports or reports the result. SetFromProfile is the central loader, and saving,
 * switching profiles and setting a default all end by calling it again or raising
 * DefaultProfileChangedEvent. The cached _parameters list is handed to each ProfilePageViewModel
 * and feeds FilteredParameters. _selectedParameterMapping, set from page selection events, is the
 * object the right-column toggle commands change in place. Saving starts in IntentToSaveProfile,
 * which may show an overwrite dialog before SaveProfile runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NODE.Core.Models;
using NODE.Infrastructure.Services;
using NODE.Services;
using NODE.Desktop.Views;
using NODE.Core.Enums;
using Avalonia.Media;

namespace NODE.Desktop.ViewModels;

public partial class ProfilesViewModel : TabViewModelBase
{
    /// <summary>
    /// Injected services: the database service does all profile, plug-in and parameter reads and
    /// writes, and the configuration service refreshes the Ableton file after each save path.
    /// </summary>
    private readonly ISqliteNodeDatabaseService _profilesDatabaseService;
    private readonly ISettingsService _settingsService;
    private readonly IConfigurationFileCreatorService _configurationFileCreatorService;
    private readonly ILoggerService _logger;
    private readonly FileDialogService _fileDialogService;

    /// <summary>
    /// Tag passed with every error logged here so the entries can be told apart from other view
    /// models.
    /// </summary>
    private readonly string _loggerPrefix = "PROFILESVM";

    // Cached list of parameters to avoid repeated DB calls and to store alternate Name values.
    private List<Parameter> _parameters = new();

    // Filtered items displayed in the UI. Modify this list only in FilterChanged().
    public ObservableCollection<Parameter> FilteredParameters { get; set; } = new();

    /// <summary>
    /// Profiles of the current plug-in, newest first, each with AlternateProfileName set;
    /// SetFromProfile replaces the whole collection and SaveProfile appends new user profiles to
    /// it.
    /// </summary>
    private ObservableCollection<Profile> _profiles;
    public ObservableCollection<Profile> Profiles
    {
        get => _profiles;
        set => SetProperty(ref _profiles, value);
    }

    /// <summary>
    /// Stays null until SetFromProfile reaches a plug-in; SaveProfile treats null as nothing loaded
    /// and saves nothing.
    /// </summary>
    private ObservableCollection<ProfilePageViewModel> _pagesModels;
    public ObservableCollection<ProfilePageViewModel> PagesModels
    {
        get => _pagesModels;
        set => SetProperty(ref _pagesModels, value);
    }

    /// <summary>
    /// Mapping last reported by a page's selection event, or null; the toggle commands write
    /// ControlBehaviorType straight into this object, so edits land in the page's mappings before
    /// any save.
    /// </summary>
    private IParameterMapping _selectedParameterMapping = null;

    /// <summary>
    /// Bound to the save button and runs IntentToSaveProfile, not SaveProfile directly.
    /// </summary>
    public IRelayCommand SaveCommand { get; }

    [ObservableProperty]
    private ProfilePageViewModel selectedPage = null;

    [ObservableProperty]
    private Parameter selectedListParameter = null;

    [ObservableProperty]
    private Profile currentProfile;

    [ObservableProperty]
    private Profile selectedProfile;

    [ObservableProperty]
    private bool profileIsSelected;

    [ObservableProperty]
    private string profileName = "No profile selected";

    /// <summary>
    /// Kept as the inverse of SelectedProfileIsNotDefault; each place that sets one also sets the
    /// other.
    /// </summary>
    [ObservableProperty]
    private bool selectedProfileIsDefault = false;

    [ObservableProperty]
    private bool selectedProfileIsNotDefault = true;

    [ObservableProperty]
    private string pluginName = "";

    [ObservableProperty]
    private string profileVersion = "";

    [ObservableProperty]
    private string searchText;

    // Controlled parameters
    [ObservableProperty]
    private float setMinimumValue;

    [ObservableProperty]
    private float minimumValue;

    [ObservableProperty]
    private float setMaximumValue;

    [ObservableProperty]
    private float maximumValue;

    [ObservableProperty]
    private ushort steps;

    /// <summary>
    /// Starts as parameterBorder and is switched to parameterBorderHighlight by
    /// HighlightParameterSection.
    /// </summary>
    [ObservableProperty]
    private IBrush parameterBorderColor = parameterBorder;

    private static IBrush parameterBorder = Brushes.Gray;
    private static IBrush parameterBorderHighlight = Brushes.White;

    [ObservableProperty]
    private string parameterHeader = "Parameters";

    [ObservableProperty]
    private float pageOpacity = 1.0f;

    [ObservableProperty]
    private bool parametersTopFadeVisible = false;

    [ObservableProperty]
    private bool parametersBottomFadeVisible = false;

    [ObservableProperty]
    private string selectedParameterName = "";

    [ObservableProperty]
    private bool showButtonControlTypes = false;

    [ObservableProperty]
    private bool showContinuousKnobControlTypes = false;

    [ObservableProperty]
    private bool showDiscreteKnobControlTypes = false;

    [ObservableProperty]
    private bool controlTogglePanChecked = false;

    [ObservableProperty]
    private bool controlToggleWrappingChecked = false;

    [ObservableProperty]
    private bool controlToggleToggleChecked = false;

    [ObservableProperty]
    private bool controlToggleMomentaryChecked = false;

    [ObservableProperty]
    private bool controlToggleABChecked = false;

    /// <summary>
    /// Placeholder with empty texts until ShowOverwriteDialog replaces it with a fresh instance for
    /// each prompt.
    /// </summary>
    [ObservableProperty]
    private OptionDialogViewModel optionDialogVM;

    /// <summary>
    /// ShowWindowOnTop and WindowOnTopOpacity are changed together only through
    /// ChangeShowWindowOnTop.
    /// </summary>
    [ObservableProperty]
    private bool showWindowOnTop = false;
    [ObservableProperty]
    private float windowOnTopOpacity = 0.0f;

    /// <summary>
    /// Set at the end of SetFromProfile: shown only for a profile that is neither a user profile
    /// nor named "Default".
    /// </summary>
    [ObservableProperty]
    private bool reportProfileButtonVisible = false;



    /// <summary>
    /// Event triggered when the default profile changes. Resend to NODEDeviceViewModel
    /// to update the current profile
    /// </summary>
    public event EventHandler<Profile> DefaultProfileChangedEvent;

    /// <summary>
    /// Carries CurrentProfile, which may be null if ReportProfile runs before any profile is
    /// loaded.
    /// </summary>
    public event EventHandler<Profile> ReportProfileEvent;

    /// <summary>
    /// Payload is (title, message), as used in SaveProfile for the Ableton reload notice.
    /// </summary>
    public event EventHandler<(string, string)> ShowInfoMessage;


    /// <summary>
    /// The commands are created before the services are stored, and the commands do not run at
    /// construction, so this order has no effect.
    /// </summary>
    public ProfilesViewModel(
        ISqliteNodeDatabaseService profilesDatabaseService,
        ISettingsService settingsService,
        IConfigurationFileCreatorService configurationFileCreatorService,
        ILoggerService logger,
        FileDialogService fileDialogService)
    {
        Title = "Profiles";

        SetCurrentProfileAsDefaultCommand = new RelayCommand(SetCurrentProfileAsDefault);
        ControlTogglePanClickedCommand = new RelayCommand(ControlTogglePanClicked);
        ControlToggleWrappingClickedCommand = new RelayCommand(ControlToggleWrappingClicked);
        ControlToggleToggleClickedCommand = new RelayCommand(ControlToggleToggleClicked);
        ControlToggleMomentaryClickedCommand = new RelayCommand(ControlToggleMomentaryClicked);
        ControlToggleABClickedCommand = new RelayCommand(ControlToggleABClicked);
        ExportProfileCommand = new AsyncRelayCommand(ExportProfile);
        ReportProfileCommand = new RelayCommand(ReportProfile);

        _profilesDatabaseService = profilesDatabaseService;
        _settingsService = settingsService;
        _configurationFileCreatorService = configurationFileCreatorService;
        _logger = logger;
        _fileDialogService = fileDialogService;

        OptionDialogVM = new OptionDialogViewModel("", "", "Yes", "No");

        SaveCommand = new AsyncRelayCommand(IntentToSaveProfile);
    }

    /// <summary>
    /// Resets the selection UI first, so a null profile or one without pages still leaves
    /// CurrentProfile set and the panels cleared. It then rebuilds the parameter cache, page view
    /// models, filtered list and the Profiles list. With setComboBox true it also selects the
    /// matching entry. That fires OnSelectedProfileChanged, and ProfileChanged returns at once
    /// because the ids already match. Pass false when the caller is itself reacting to a selection
    /// change.
    /// </summary>
    public async Task SetFromProfile(Profile pluginProfile, bool setComboBox = true)
    {
        CurrentProfile = pluginProfile;

        ProfileIsSelected = true;

        SelectedParameterName = "";

        // An empty name unchecks all five control toggles.
        ToggleAllControlToggleButtonsExcept("");
        HighlightParameterSection(false);

        if (pluginProfile == null)
        {
            return;
        }

        if (pluginProfile.ProfilePages == null)
        {
            return;
        }

        // The shown name is stored on the profile too, so the combo box and header use the same
        // text.
        ProfileName = ParseProfileNameToShownName(pluginProfile.Name);
        CurrentProfile.AlternateProfileName = ProfileName;

        var plugin = await _profilesDatabaseService.GetPluginWithProfilesAsync(pluginProfile.PluginId);

        if (plugin == null)
        {
            return;
        }

        PluginName = plugin.Name;

        PagesModels = new ObservableCollection<ProfilePageViewModel>();

        _parameters.Clear();
        // "None" is always the first entry, with default Id, so pages can offer an empty choice.
        _parameters.Add(new Parameter { Name = "None" });
        // Only the database fallback filters to automatable parameters; parameters already loaded
        // on the plug-in are taken as they are.
        if (plugin.Parameters == null || plugin.Parameters.Count == 0)
        {
            var parameters = await _profilesDatabaseService.GetParametersFromPlugin(pluginProfile.PluginId);
            _parameters.AddRange(parameters.Where(p => p.Automatable).ToList());
        }
        else
        {
            _parameters.AddRange(plugin.Parameters.ToList());
        }

        foreach (var page in pluginProfile.ProfilePages)
        {
            foreach (var parameterMapping in page.ParameterMappings)
            {
                // Mappings are matched to the cached list by ParameterId; an id not in _parameters
                // leaves Parameter null, and OnParameterControlSelected later dereferences
                // Parameter.Name when such a mapping is selected.
                parameterMapping.Parameter = _parameters.FirstOrDefault(p => p.Id == parameterMapping.ParameterId);
            }

            var pageViewModel = new ProfilePageViewModel(page, _parameters, plugin);
            // Every page reports selections back here so the right column can show the chosen
            // mapping's settings.
            pageViewModel.ParameterSelectedEvent += OnParameterControlSelected;
            PagesModels.Add(pageViewModel);
        }

        // Clearing first makes FilterChanged re-add the new parameters in _parameters order
        // instead of merging with the previous plug-in's items.
        FilteredParameters.Clear();
        FilterChanged();

        var profiles = await _profilesDatabaseService.GetProfilesFromPlugin(pluginProfile.PluginId);


        // Newest CreatedAt first.
        profiles = profiles.OrderByDescending(p => p.CreatedAt).ToList();

        foreach (var profile in profiles)
        {
            profile.AlternateProfileName = ParseProfileNameToShownName(profile.Name);
        }

        Profiles = new ObservableCollection<Profile>(profiles);


        if (setComboBox)
        {
            int index = 0;
            foreach (var profile in profiles)
            {
                // Matched by Id because the list holds freshly loaded objects, not the instance
                // passed in.
                if (profile.Id == pluginProfile.Id)
                {
                    // This is just to trigger the ItemsSource update inside combobox
                    SelectedProfileIsDefault = true;
                    SelectedProfileIsNotDefault = false;

                    // This is actually selecting the profile to display inside the combobox
                    SelectedProfile = profile;
                    break;
                }
                index++;
            }
        }


        ReportProfileButtonVisible = (!CurrentProfile.IsUserProfile && CurrentProfile.Name != "Default");
    }

    /// <summary>
    /// Updates FilteredParameters in place, so the bound list keeps its identity. Removal runs
    /// backwards, so RemoveAt does not shift items still to be checked. The query is deferred, so
    /// each Contains runs Filter over _parameters again. Newly matching items are appended at the
    /// end. For example, with [None, Cutoff, Res], the search "res" leaves [Res], and clearing the
    /// search then gives [Res, None, Cutoff].
    /// </summary>
    public void FilterChanged()
    {
        IEnumerable<Parameter> filteredParameters = _parameters.Where(Filter);

        for (int i = FilteredParameters.Count - 1; i >= 0; i--)
        {
            if (!filteredParameters.Contains(FilteredParameters[i]))
            {
                FilteredParameters.RemoveAt(i);
            }
        }

        foreach (var p in filteredParameters)
        {
            if (!FilteredParameters.Contains(p))
            {
                FilteredParameters.Add(p);
            }
        }
    }

    /// <summary>
    /// Case-insensitive substring match on Name; a null, empty or blank search passes every
    /// parameter.
    /// </summary>
    private bool Filter(Parameter parameter)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        return parameter.Name.ToLower().Contains(SearchText.ToLower());
    }

    /// <summary>
    /// Builds a new dialog view model per prompt and subscribes both handlers; each handler
    /// unsubscribes both, so only one answer is acted on per dialog.
    /// </summary>
    private void ShowOverwriteDialog()
    {
        OptionDialogVM = new OptionDialogViewModel("Save profile", "This action will overwrite your current user profile.\nAre you sure?", "Overwrite", "Cancel");
        var dialog = new OptionDialog { DataContext = OptionDialogVM };

        OptionDialogVM.Option1Event += OptionDialog_Option1EventHandler;
        OptionDialogVM.Option2Event += OptionDialog_Option2EventHandler;

        OptionDialogVM.Show(true);

        ChangeShowWindowOnTop(true);
    }

    /// <summary>
    /// "Overwrite" answer: hides the overlay, then saves with overwrite set. This path is only
    /// reached for a non-user profile, so SaveProfile takes its copy-onto-existing-user-profile
    /// branch.
    /// </summary>
    private async void OptionDialog_Option1EventHandler(object sender, EventArgs e)
    {
        if (sender is OptionDialogViewModel dialogVM)
        {
            dialogVM.Option1Event -= OptionDialog_Option1EventHandler;
            dialogVM.Option2Event -= OptionDialog_Option2EventHandler;
        }

        ChangeShowWindowOnTop(false);

        // Handle the "Overwrite" action here
        await SaveProfile(true);

    }

    /// <summary>
    /// "Cancel" answer: only detaches the handlers and hides the overlay; nothing is saved.
    /// </summary>
    private async void OptionDialog_Option2EventHandler(object sender, EventArgs e)
    {
        if (sender is OptionDialogViewModel dialogVM)
        {
            dialogVM.Option1Event -= OptionDialog_Option1EventHandler;
            dialogVM.Option2Event -= OptionDialog_Option2EventHandler;
        }        // Handle the "Cancel" action here

        ChangeShowWindowOnTop(false);
    }

    /// <summary>
    /// Turns the dimming overlay on at 0.75 opacity or off at 0, for as long as the option dialog
    /// is open.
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
    /// Chooses the save path. A user profile is updated in place. For any other profile, the
    /// existing user profile of the plug-in is overwritten only after the user confirms in the
    /// dialog, or a new one is created if none exists.
    /// </summary>
    public async Task IntentToSaveProfile()
    {
        if (CurrentProfile == null)
        {
            return;
        }

        // If the profile is already a user profile, just update
        if (CurrentProfile.IsUserProfile)
        {
            await SaveProfile(true);

        }
        // They are looking at a default profile, need to check if a user profile already exists, if so eventually overwrite,
        // if not  create a new user profile
        else
        {
            bool userProfileExistsForPlugin = await _profilesDatabaseService.GetUserProfileExistsForPlugin(CurrentProfile.PluginId);

            if (userProfileExistsForPlugin)
            {
                ShowOverwriteDialog();
            }
            else
            {
                await SaveProfile(false);
            }
        }

    }

    /// <summary>
    /// Reads every page view model's current mappings into ProfilePage objects, then takes one of
    /// three branches. The first updates the current user profile. The second copies onto the
    /// plug-in's stored user profile. The third creates a new user profile and makes it the
    /// default. A failure in page collection or in the first two branches logs and returns before
    /// any event is raised. In the third branch, only an error while setting the default is logged
    /// without returning.
    /// </summary>
    public async Task SaveProfile(bool overwrite = false)
    {
        // If we are in library part, do not save anything
        if (_pagesModels == null)
        {
            return;
        }

        bool abletonAPPCFileUpdated = false;

        // Update the profile pages and parameter mappings from the UI
        List<ProfilePage> updatedPages = new();
        try
        {
            foreach (var pageViewModel in _pagesModels)
            {
                // The cast assumes every IParameterMapping from a page is a ParameterMapping; any
                // other type throws here and is logged by the catch below.
                var newParameterMappingsOnPage = pageViewModel.GetParameterMappingsOnPage().Cast<ParameterMapping>().ToList();

                var page = pageViewModel.GetPage();
                page.PageName = pageViewModel.PageName;
                page.ParameterMappings = newParameterMappingsOnPage;

                updatedPages.Add(page);
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error saving profile: " + e.Message, _loggerPrefix);
            return;
        }

        // Overwrite current user profile
        if (CurrentProfile != null && CurrentProfile.IsUserProfile && overwrite)
        {
            // The shown name is mapped back to the stored form, e.g. "User Profile" becomes "User
            // profile".
            CurrentProfile.Name = ParseShownNameToProfileName(ProfileName);
            CurrentProfile.UpdatedAt = DateTime.UtcNow;

            try
            {
                foreach (var page in updatedPages)
                {
                    // Parameter navigation references are cleared before the update; the mappings
                    // keep ParameterId, and SetFromProfile reattaches Parameter from the cache
                    // after the reload.
                    foreach (var parameterMapping in page.ParameterMappings)
                    {
                        parameterMapping.Parameter = null;
                    }
                }
                CurrentProfile.ProfilePages = updatedPages;
                await _profilesDatabaseService.UpdateProfileAsync(CurrentProfile);


                // Reload the saved profile from the database
                CurrentProfile = await _profilesDatabaseService.GetProfileById(CurrentProfile.Id);

                // Reset the selected page to account for the updated parameter mappings
                await SetFromProfile(CurrentProfile, false);

                // The result decides whether the Ableton reload notice is shown at the end.
                abletonAPPCFileUpdated = await _configurationFileCreatorService.UpdateAbletonAPPCFileIfNeeded(CurrentProfile.PluginId);

            }
            catch (Exception e)
            {
                _logger.LogError("Error saving profile: " + e.Message, _loggerPrefix);
                return;
            }

        }
        // Overwrite existing user profile
        else if (CurrentProfile != null && overwrite)
        {
            // Get existing user profile that will be overwritten
            Profile userProfile = await _profilesDatabaseService.GetUserProfileForPlugin(CurrentProfile.PluginId);
            if (userProfile == null)
            {
                _logger.LogError("User profile not found for plugin.", _loggerPrefix);
                return;
            }

            // CurrentProfile stays the non-user profile; its name, date and pages are changed only
            // in memory and passed as the source of CopyProfileAsync, with the stored user profile
            // as target.
            CurrentProfile.Name = ParseShownNameToProfileName(ProfileName);
            CurrentProfile.UpdatedAt = DateTime.UtcNow;

            try
            {
                CurrentProfile.ProfilePages = updatedPages;

                // Then copy to the user profile
                await _profilesDatabaseService.CopyProfileAsync(currentProfile, userProfile);

                abletonAPPCFileUpdated = await _configurationFileCreatorService.UpdateAbletonAPPCFileIfNeeded(CurrentProfile.PluginId);

            }
            catch (Exception e)
            {
                _logger.LogError("Error saving profile: " + e.Message, _loggerPrefix);
                return;
            }


        }
        // Create new user profile
        else
        {
            try
            {
                var plugin = await _profilesDatabaseService.GetPluginWithProfilesAsync(CurrentProfile.PluginId);

                foreach (var page in updatedPages)
                {
                    // Ids reset to 0 so the copied pages and mappings carry none of the source
                    // profile's ids when passed to CreateProfileAsync.
                    page.Id = 0;
                    foreach (var parameter in page.ParameterMappings)
                    {
                        parameter.Id = 0;
                    }
                }

                // A new user profile always gets the fixed stored name "User profile", shown as
                // "User Profile", version 1 and the current user as owner.
                var newProfile = new Profile
                {
                    PluginId = plugin.Id,
                    Name = "User profile",
                    IsUserProfile = true,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    ProfilePages = updatedPages,
                    Version = 1,
                    OwnerId = _settingsService.UserId,
                    ProfileType = ProfileType.USER,
                };

                await _profilesDatabaseService.CreateProfileAsync(newProfile);

                // The plug-in is updated after the profile is created, with the new profile added
                // to its Profiles.
                plugin.Profiles.Add(newProfile);
                await _profilesDatabaseService.UpdatePluginAsync(plugin);

                Profiles.Add(newProfile);

                // CurrentProfile is the new profile before SelectedProfile fires ProfileChanged, so
                // that returns at once and only the explicit default below loads and sets it.
                CurrentProfile = newProfile;
                SelectedProfile = newProfile;

            }
            catch (Exception e)
            {
                _logger.LogError("Error saving profile: " + e.Message, _loggerPrefix);
                return;
            }

            // Set it as default
            try
            {
                await _profilesDatabaseService.SetDefaultProfile(CurrentProfile);

                // Trigger all automatable parameters to resend their values to the device in case they have changed.
                // The stored copy is shown: newProfile still reaches the plug-in's profiles as loaded before the
                // default changed, and a later in-place Save would write their stale flags back.
                await SetFromProfile(await _profilesDatabaseService.GetProfileById(CurrentProfile.Id));

                abletonAPPCFileUpdated = await _configurationFileCreatorService.UpdateAbletonAPPCFileIfNeeded(CurrentProfile.PluginId);
            }
            catch (Exception e)
            {
                _logger.LogError("Error setting default profile: " + e.Message, _loggerPrefix);
            }
        }

        // Raised after any branch that reported an updated Ableton file, including the create
        // branch when only setting the default failed.
        if (abletonAPPCFileUpdated)
        {
            ShowInfoMessage?.Invoke(this, ("Profile updated", "Reload the plugin in Ableton Live to access the new parameters"));
        }

        // A failed save has returned above, so only a saved profile is sent on.
        DefaultProfileChangedEvent?.Invoke(this, CurrentProfile);
    }

    /// <summary>
    /// Loads the newly selected profile and sets it as the default one.
    /// </summary>
    public async void ProfileChanged()
    {
        // Throws if CurrentProfile or SelectedProfile is null. Equal ids mean the selection came
        // from SetFromProfile or SaveProfile itself, so nothing reloads.
        if (CurrentProfile.Id == SelectedProfile.Id)
            return;

        // Get the new profile
        var profile = await _profilesDatabaseService.GetProfileById(SelectedProfile.Id);

        if (profile != null)
        {
            // Marked default on the loaded copy before SetFromProfile so the default flags show
            // true at once; the database is written by SetCurrentProfileAsDefault afterwards.
            profile.IsDefault = true;
            SelectedProfileIsDefault = profile.IsDefault;
            SelectedProfileIsNotDefault = !profile.IsDefault;

            // False keeps SetFromProfile from selecting the combo box entry again while this
            // selection is being handled.
            await SetFromProfile(profile, false);

            SetCurrentProfileAsDefault();
        }
    }

    /// <summary>
    /// A null selection, such as while the combo box items are replaced, is ignored.
    /// </summary>
    partial void OnSelectedProfileChanged(Profile oldValue, Profile newValue)
    {
        if (newValue != null)
        {
            ProfileChanged();
        }
    }

    /// <summary>
    /// Persists CurrentProfile as the plug-in's default, then mirrors that in Profiles: only the
    /// entry with the same Id is flagged default. For example, with ids 3, 5 and 7 and current id
    /// 5, only 5 stays true. A database error is logged, and the UI flags and event are left
    /// unchanged.
    /// </summary>
    public async void SetCurrentProfileAsDefault()
    {
        if (CurrentProfile == null)
            return;

        try
        {
            await _profilesDatabaseService.SetDefaultProfile(CurrentProfile);

            // Reflect change in UI
            SelectedProfileIsDefault = true;
            SelectedProfileIsNotDefault = false;
            foreach (var profile in Profiles)
            {
                if (profile.Id != CurrentProfile.Id)
                {
                    profile.IsDefault = false;
                }
                else
                {
                    profile.IsDefault = true;
                }
            }
            // Notify a change so that the NODE Device ViewModel resends the default profile
            DefaultProfileChangedEvent?.Invoke(this, CurrentProfile);
        }
        catch (Exception e)
        {
            _logger.LogError("Error setting default profile: " + e.Message, _loggerPrefix);
        }
    }


    #region Left Column Methods

    public IRelayCommand SetCurrentProfileAsDefaultCommand { get; }

    #endregion

    #region Middle Column Methods

    /// <summary>
    /// The sender must be a ProfilePageViewModel; its currently selected mapping, or null, becomes
    /// the one the toggle commands edit.
    /// </summary>
    private void OnParameterControlSelected(object sender, bool selected)
    {
        _selectedParameterMapping = (sender as ProfilePageViewModel).GetSelectedParameterMapping();

        if (selected)
        {
            HighlightParameterSection(true);
        }
        else
        {
            HighlightParameterSection(false);
        }

        if (_selectedParameterMapping != null)
        {
            // Both the working and the Set* range values start from the mapping's DeviceValue.
            Steps = _selectedParameterMapping.Steps;
            MinimumValue = _selectedParameterMapping.DeviceValue.MinValue;
            SetMinimumValue = MinimumValue;
            MaximumValue = _selectedParameterMapping.DeviceValue.MaxValue;
            SetMaximumValue = MaximumValue;

            // For knobs, DiscreteWrapping and Discrete show the discrete group; any
            // other behavior shows the continuous group with the polarity toggle. All non-knob
            // controls show the button group.
            if (_selectedParameterMapping.ControlType == ControlType.Knob)
            {
                if (_selectedParameterMapping.ControlBehaviorType == ControlBehaviorType.Discrete ||
                    _selectedParameterMapping.ControlBehaviorType == ControlBehaviorType.DiscreteWrapping)
                {
                    // Only the toggles of the group being shown are set; toggles in hidden groups
                    // keep their previous values until ToggleAllControlToggleButtonsExcept runs.
                    ControlToggleWrappingChecked = _selectedParameterMapping.ControlBehaviorType == ControlBehaviorType.DiscreteWrapping;

                    ShowButtonControlTypes = false;
                    ShowContinuousKnobControlTypes = false;
                    ShowDiscreteKnobControlTypes = true;
                }
                else
                {
                    ControlTogglePanChecked = _selectedParameterMapping.ControlBehaviorType == ControlBehaviorType.Pan;

                    ShowButtonControlTypes = false;
                    ShowContinuousKnobControlTypes = true;
                    ShowDiscreteKnobControlTypes = false;
                }
            }
            else
            {
                ControlToggleToggleChecked = _selectedParameterMapping.ControlBehaviorType == ControlBehaviorType.Toggle;
                ControlToggleMomentaryChecked = _selectedParameterMapping.ControlBehaviorType == ControlBehaviorType.Momentary;
                ControlToggleABChecked = _selectedParameterMapping.ControlBehaviorType == ControlBehaviorType.ABToggle;

                ShowButtonControlTypes = true;
                ShowContinuousKnobControlTypes = false;
                ShowDiscreteKnobControlTypes = false;
            }

            // Throws if the mapping's Parameter was left null by SetFromProfile because its
            // ParameterId was not in the cache.
            SelectedParameterName = _selectedParameterMapping.Parameter.Name;
        }
        else
        {
            // No parameter mapping selected
            SelectedParameterName = "";
            ShowButtonControlTypes = false;
            ShowContinuousKnobControlTypes = false;
            ShowDiscreteKnobControlTypes = false;
        }
    }

    /// <summary>
    /// Highlighting dims the page area to half opacity while a control is selected; either branch
    /// sets the same header text.
    /// </summary>
    public void HighlightParameterSection(bool shouldHighlight)
    {
        if (shouldHighlight)
        {
            ParameterHeader = "Available parameters";
            ParameterBorderColor = parameterBorderHighlight;
            PageOpacity = 0.5f;
        }
        else
        {
            ParameterHeader = "Available parameters";
            ParameterBorderColor = parameterBorder;
            PageOpacity = 1.0f;
        }
    }


    #endregion

    #region Right Column Methods
    public IRelayCommand ControlTogglePanClickedCommand { get; }

    /// <summary>
    /// Reads the bound checked flag as the new state: checked gives Pan and unchecks the other
    /// toggles; unchecked reverts to Continuous and leaves the others as they are.
    /// </summary>
    public void ControlTogglePanClicked()
    {
        _selectedParameterMapping.ControlBehaviorType = ControlTogglePanChecked ? 
            ControlBehaviorType.Pan : ControlBehaviorType.Continuous;

        if (ControlTogglePanChecked)
        {
            ToggleAllControlToggleButtonsExcept("Polarity");
        }
    }

    public IRelayCommand ControlToggleWrappingClickedCommand { get; }

    /// <summary>
    /// Same pattern as the polarity toggle, switching between DiscreteWrapping and Discrete.
    /// </summary>
    public void ControlToggleWrappingClicked()
    {
        _selectedParameterMapping.ControlBehaviorType = ControlToggleWrappingChecked ? 
            ControlBehaviorType.DiscreteWrapping : ControlBehaviorType.Discrete;

        if (ControlToggleWrappingChecked)
        {
            ToggleAllControlToggleButtonsExcept("Wrapping");
        }
    }

    public IRelayCommand ControlToggleToggleClickedCommand { get; }

    /// <summary>
    /// The button toggles always set their behavior and recheck their own button, so clicking a
    /// checked one again keeps it checked, like a radio group.
    /// </summary>
    public void ControlToggleToggleClicked()
    {
        _selectedParameterMapping.ControlBehaviorType = ControlBehaviorType.Toggle; // Toggle because we have on/off buttons

        ToggleAllControlToggleButtonsExcept("On/Off");
    }

    public IRelayCommand ControlToggleMomentaryClickedCommand { get; }

    public void ControlToggleMomentaryClicked()
    {
        // Tap because we simulated a tap tempo button
        _selectedParameterMapping.ControlBehaviorType = ControlBehaviorType.Momentary; 

        ToggleAllControlToggleButtonsExcept("Tap");
    }

    public IRelayCommand ControlToggleABClickedCommand { get; }

    public void ControlToggleABClicked()
    {
        _selectedParameterMapping.ControlBehaviorType = ControlBehaviorType.ABToggle;

        ToggleAllControlToggleButtonsExcept("A/B");
    }

    /// <summary>
    /// Checks only the toggle whose label equals buttonName and unchecks the rest; an unmatched
    /// name such as "" clears all five.
    /// </summary>
    private void ToggleAllControlToggleButtonsExcept(string buttonName)
    {
        ControlTogglePanChecked = buttonName == "Polarity";
        ControlToggleWrappingChecked = buttonName == "Wrapping";
        ControlToggleToggleChecked = buttonName == "On/Off";
        ControlToggleMomentaryChecked = buttonName == "Tap";
        ControlToggleABChecked = buttonName == "A/B";
    }
    #endregion

    #region Bottom & Side Bars Methods

    public IRelayCommand ExportProfileCommand { get; }

    public IRelayCommand ReportProfileCommand { get; }

    /// <summary>
    /// Raises ReportProfileEvent with the current profile and does nothing else.
    /// </summary>
    public void ReportProfile()
    {
        ReportProfileEvent?.Invoke(this, CurrentProfile);
    }

    /// <summary>
    /// Writes the stored profile (not unsaved changes) as JSON to the file the save dialog gives.
    /// </summary>
    public async Task ExportProfile()
    {
        if (CurrentProfile == null)
            return;

        try
        {
            // Suggests "<plug-in> - <shown name>.json", e.g. "Synth - User Profile.json"; a null
            // or empty path means the dialog was cancelled.
            var path = await _fileDialogService.ShowSaveFileDialogAsync("Export profile", $"{PluginName} - {ProfileName}.json");
            if (string.IsNullOrEmpty(path))
                return;

            // Loaded again by Id, so edits made since the last save are not exported.
            var exportedProfile = await _profilesDatabaseService.GetProfileForExporting(CurrentProfile.Id);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(exportedProfile, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            _logger.LogError("Error exporting profile: " + e.Message, _loggerPrefix);
        }
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// Maps the three stored names to display labels and passes any other name through unchanged;
    /// ParseShownNameToProfileName is its inverse.
    /// </summary>
    private string ParseProfileNameToShownName(string profileName)
    {
        return profileName switch
        {
            "Default" => "Raw Profile",
            "User profile" => "User Profile",
            "Auto-Generated Profile" => "AI Profile",
            _ => profileName,
        };
    }

    private string ParseShownNameToProfileName(string shownName)
    {
        return shownName switch
        {
            "Raw Profile" => "Default",
            "User Profile" => "User profile",
            "AI Profile" => "Auto-Generated Profile",
            _ => shownName,
        };
    }
    #endregion
}
