/*
 * Connects a hardware controller, the DAW and the stored plug-in profiles. Device packets come in
 * through HandleDeviceEventsAsync and become parameter changes, DAW commands, page changes or
 * track, device and preset moves. DAW feedback comes in through ProcessFeedbackAsync, updates the
 * mappings of the current profile and goes back to the device screen and LEDs. Both paths share
 * the current plugin and profile, the mode flags, the LED states and, under Ableton, the per-name
 * lists of host parameters. ParameterUpdate and ParameterInfo feedback are dropped until a
 * PluginInfo message has set the current plugin, and that message also resets the name lists the
 * lookups read.
 */
using NODE.Core.Entities;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Infrastructure.DAWCommunication;
using NODE.Infrastructure.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Holds one current plugin and one current profile at a time, and every lookup below reads
    /// these two fields. SetCurrentPlugin, UpdateMappingForProfileAsync and UpdateProfileData swap
    /// them, which changes what all later feedback and device input act on.
    /// </summary>
    public class MappingService : IMappingService
    {
        private readonly string _loggerPrefix = "MAPPING";

        private readonly ILoggerService _logger;
        private readonly IPluginProfileService _pluginProfileService;
        private readonly IDeviceCommunicationService _deviceCommunicationService;
        private readonly IDawContext _dawContext;
        private readonly IConfigurationFileCreatorService _configurationFileCreatorService;

        /// <summary>
        /// _currentPlugin stays null until a PluginInfo message is handled, and many paths below
        /// return early while it is null.
        /// </summary>
        private Plugin _currentPlugin;
        private Profile _currentProfile;
        /// <summary>
        /// Keeps the last DeviceInfo from PluginInfo so that UpdateProfileData can invalidate the
        /// matching cache entry.
        /// </summary>
        private DeviceInfo _currentDeviceInfo;
        /// <summary>
        /// LED brightness values that go out with every page send. UpdateLedValues fills slot 0 for
        /// undo, slot 1 for redo and slot 2 for bypass.
        /// </summary>
        private LEDStates _ledStates;
        /// <summary>
        /// Holds the left and right selector indicator states, which short presses on the two
        /// encoder switches toggle.
        /// </summary>
        private InfoSelectorStates _infoSelectorStates;
        /// <summary>
        /// The last undo/redo availability reported by the DAW. A new report replaces it only when
        /// GetStatesDifferent sees a change, so repeated identical reports do not resend the page.
        /// </summary>
        private UndoRedoState _undoRedoState;
        /// <summary>
        /// Asked per knob index whether DAW value feedback should leave that knob's value alone.
        /// HandleKnobsInEvents starts suppression for each knob that turns.
        /// </summary>
        private FeedbackSuppressor _feedbackSuppressor;

        /// <summary>
        /// Each handler takes navigation steps and raises ValueChanged with a signed count.
        /// EncoderLeftValueChanged and EncoderRightValueChanged turn that count into track, device,
        /// preset or page moves.
        /// </summary>
        private readonly EncoderHandler _encoderHandlerLeft;
        private readonly EncoderHandler _encoderHandlerRight;
        /// <summary>
        /// Time each encoder switch was last pressed. Until the first press they hold
        /// DateTime.MinValue, so a release with no recorded press is never short enough to toggle a
        /// mode.
        /// </summary>
        private DateTime encoder1TimeDown;
        private DateTime encoder2TimeDown;

        /// <summary>
        /// Unique id to host index, fetched from the DAW context on each PluginInfo and null when
        /// that fetch fails. The reverse map on the next line is the one the non-Ableton lookups
        /// read.
        /// </summary>
        private Dictionary<int, int> _parameterUniqueIdToIndexDict = null;
        private Dictionary<int, int> _parameterIndexToUniqueIdDict = null;
        /// <summary>
        /// Ableton only: host parameter entries grouped by name, added as feedback first arrives
        /// for each host Id. Parameters that share a name are told apart by their position in these
        /// lists.
        /// </summary>
        private Dictionary<string, List<ParameterInfoSimple>> _parametersDictByName = null;
        /// <summary>
        /// Names that have reached a second entry in _parametersDictByName. Only for these names
        /// does GetParameterMappings narrow several same-named mappings down to one.
        /// </summary>
        private HashSet<string> _duplicateParameterNames = null;

        /// <summary>
        /// Host Ids already recorded since the last PluginInfo, so repeated feedback for one Id
        /// adds no second entry to a name list. All three collections stay null until the first
        /// PluginInfo under Ableton, and the bookkeeping is skipped while they are null.
        /// </summary>
        private HashSet<int> _parametersAlreadySet = null;

        /// <summary>
        /// fineTuningMode is on while either encoder switch is held. The two selector modes flip on
        /// short presses. fineTuningChangeHoldoff drops knob input for a short time after
        /// fine-tuning mode changes.
        /// </summary>
        private bool fineTuningMode = false;
        private bool trackSelectorMode = false;
        private bool presetSelectorMode = false;
        private bool fineTuningChangeHoldoff = false;

        /// <summary>
        /// Images waiting while backgroundImageTask sends one. The queue and the task field are
        /// read and written only while the queue is locked.
        /// </summary>
        private Queue<BackgroundImage> backgroundImagesToSendQueue = new Queue<BackgroundImage>();
        private Task backgroundImageTask;

        // these are replaced by slider set values further down
        private int ledDimmedStrength = 7;
        /// <summary>
        /// SetLEDIntensity overwrites both values, and its Medium setting gives ledStrength 50
        /// rather than the 25 set here.
        /// </summary>
        private int ledStrength = 25;

        /// <summary>
        /// Raised with the current plugin and profile after plugin or page changes, and with (null,
        /// null) when the DAW reports that no plugin is selected.
        /// </summary>
        public event EventHandler<(Plugin, Profile)> ProfileDataChanged;
        /// <summary>
        /// Raised with a mapping whose value or state changed. SetParameterData raises it only for
        /// mappings on the current page.
        /// </summary>
        public event EventHandler<IParameterMapping> ParameterMappingChanged;

        /// <summary>
        /// Reads the current profile from the profile service but leaves the plugin null. It wires
        /// both encoder handlers and subscribes ProcessFeedbackAsync to FeedbackParsed, so DAW
        /// feedback reaches this object as soon as it is built.
        /// </summary>
        public MappingService(ILoggerService loggerService, IPluginProfileService pluginProfileService, IDeviceCommunicationService deviceCommunicationService, IDawContext dawContext, IConfigurationFileCreatorService configurationFileCreatorService)
        {
            _logger = loggerService;
            _pluginProfileService = pluginProfileService;
            _deviceCommunicationService = deviceCommunicationService;
            _dawContext = dawContext;

            _currentProfile = _pluginProfileService.GetCurrentProfile();

            _ledStates = new LEDStates();
            _infoSelectorStates = new InfoSelectorStates();
            _undoRedoState = new UndoRedoState();

            // One suppression slot per knob. SetParameterSimple checks only knob mappings against
            // it.
            _feedbackSuppressor = new FeedbackSuppressor(GarrotiaDeviceInfo.NumberOfKnobs, 200);

            // encoders
            _encoderHandlerLeft = new EncoderHandler();
            _encoderHandlerRight = new EncoderHandler();
            _encoderHandlerLeft.ValueChanged += EncoderLeftValueChanged;
            _encoderHandlerRight.ValueChanged += EncoderRightValueChanged;

            _dawContext.FeedbackParsed += ProcessFeedbackAsync;

            _configurationFileCreatorService = configurationFileCreatorService;
        }

        public Profile GetCurrentProfile()
        {
            return _currentProfile;
        }

        public Plugin GetCurrentPlugin()
        {
            return _currentPlugin;
        }

        /// <summary>
        /// Handles one device packet in a fixed order: knob turns, then switches, then the touch
        /// screen, then navigation. Every step reads the same packet, so a packet holding several
        /// kinds of input acts on all of them.
        /// </summary>
        public async Task HandleDeviceEventsAsync(PkgEvents pkgEvents)
        {
            await HandleKnobsInEvents(pkgEvents);
            await HandleSwitchesInEvents(pkgEvents);
            await HandleTouchEvent(pkgEvents);
            HandleNavigationEvent(pkgEvents);
        }

        /// <summary>
        /// Turns a raw value from one hardware control into a DAW parameter change. The control is
        /// looked up by DeviceIndex on the current page only. Nothing happens when there is no
        /// profile, no page at currentPageIndex, or no mapping on that control.
        /// </summary>
        public async Task MapHardwareToDawAsync(int deviceIndex, ushort value)
        {
            if (_currentProfile == null)
            {
                return;
            }

            var currentPage = _currentProfile.ProfilePages
                .Where(p => p.PageIndex == _currentProfile.currentPageIndex)
                .FirstOrDefault();

            if (currentPage == null)
            {
                return;
            }



            var parameter = currentPage.ParameterMappings.Where(p => p.DeviceIndex == deviceIndex).FirstOrDefault();

            if (parameter == null)
            {
                return;
            }

            bool shouldSendParameterChange = false;

            // workaround to stop us losing one of the parameters when there are duplicates of the same parameter (eg from track volume vs devie volume in Ableton)
            List<ParameterMapping> identicalParameters = currentPage.ParameterMappings.Where(p => p.Parameter.Id == parameter.Parameter.Id).ToList();
            // Every mapping on the page for the same parameter gets the new stepped value and
            // device value, so all their displays agree. The send flag holds the result of the
            // last mapping's UpdateSteppedValue, and only the mapping on the touched control is
            // sent.
            foreach (var p in identicalParameters)
            {
                shouldSendParameterChange = p.UpdateSteppedValue(value);
                p.UpdateDeviceValue();
            }

            if (shouldSendParameterChange)
            {
                await SendParameterToDaw(parameter);
            }
        }

        /// <summary>
        /// Dispatches one parsed DAW feedback message by its type. Each case casts Data to the type
        /// that message carries. A case that finds Data null returns early, which also skips
        /// everything after the switch.
        /// </summary>
        public async Task ProcessFeedbackAsync(FeedbackMessage feedbackMessage)
        {
            switch (feedbackMessage.Type)
            {
                case FeedbackType.ParameterUpdate:
                    {
                        // ParameterUpdate needs a plugin and a profile as well as data. Without
                        // them the update is dropped and nothing is logged.
                        if (feedbackMessage.Data == null || _currentPlugin == null || _currentProfile == null)
                        {
                            return;
                        }
                        ParameterInfoSimple parameterUpdate = (ParameterInfoSimple)feedbackMessage.Data;
                        // SetParameterSimple updates every matching mapping on any page and, under
                        // Ableton, may add to the name lists. The result is narrowed to the
                        // current page, with the bypass mapping always kept. The LEDs are
                        // refreshed so the bypass light matches, and only then are the mappings
                        // sent to the device.
                        var parameterMappings = SetParameterSimple(parameterUpdate);

                        parameterMappings = GetParameterMappingsOnCurrentPage(parameterMappings);
                        if (parameterMappings.Count > 0)
                        {
                            UpdateLedValues();
                            await _deviceCommunicationService.SendParameterUpdatesAsync(parameterMappings, _currentPlugin, _currentProfile, _ledStates, _infoSelectorStates);
                        }

                        break;
                    }
                case FeedbackType.ParameterInfo:
                    {
                        if (feedbackMessage.Data == null)
                        {
                            return;
                        }
                        // Full parameter info changes ranges and may create mappings, but sends
                        // nothing to the device here. The device sees the changes at a later page
                        // send, such as the one in HandlePluginInfoDone.
                        ParameterInfo parameterInfo = (ParameterInfo)feedbackMessage.Data;
                        SetParameter(parameterInfo);
                        break;
                    }
                case FeedbackType.ParameterProcessValueUpdate:
                    {
                        if (feedbackMessage.Data == null)
                        {
                            return;
                        }

                        ParameterInfo parameterInfo = (ParameterInfo)feedbackMessage.Data;
                        // No plugin check comes first here. SetParameterProcessValue may create a
                        // mapping for an unknown parameter, and only mappings on the current page
                        // are sent.
                        var parameterMappings = SetParameterProcessValue(parameterInfo);
                        if (_currentProfile != null)
                        {
                            parameterMappings = GetParameterMappingsOnCurrentPage(parameterMappings);
                            if (parameterMappings.Count > 0)
                            {
                                UpdateLedValues();
                                await _deviceCommunicationService.SendParameterUpdatesAsync(parameterMappings, _currentPlugin, _currentProfile, _ledStates, _infoSelectorStates);
                            }
                        }
                        break;
                    }
                case FeedbackType.ParameterDisplayValueUpdate:
                    {
                        if (feedbackMessage.Data == null)
                        {
                            return;
                        }

                        ParameterInfo parameterInfo = (ParameterInfo)feedbackMessage.Data;
                        // Display-text updates change no value, so the LEDs are not refreshed.
                        // Otherwise they pass through the same current-page filter.
                        var parameterMappings = SetParameterDisplayValue(parameterInfo);
                        if (_currentProfile != null)
                        {
                            parameterMappings = GetParameterMappingsOnCurrentPage(parameterMappings);
                            if (parameterMappings.Count > 0)
                            {
                                await _deviceCommunicationService.SendParameterUpdatesAsync(parameterMappings, _currentPlugin, _currentProfile, _ledStates, _infoSelectorStates);
                            }
                        }
                        break;
                    }
                case FeedbackType.PluginInfo:
                    {
                        if (feedbackMessage.Data == null)
                        {
                            return;
                        }
                        // PluginInfo marks a new device in focus. The outgoing profile is cached
                        // while _currentProfile still points to it, and the DAW context's plugin
                        // count, preset list and preset index are reset before the new plugin is
                        // set.
                        _currentDeviceInfo = (DeviceInfo)feedbackMessage.Data;
                        if (_currentProfile != null)
                        {
                            _pluginProfileService.SetProfileInCache(_currentProfile);
                        }

                        _dawContext.SetNumberOfPlugins(_currentDeviceInfo.NumPlugins);
                        _dawContext.ClearCurrentPresetInfoList();
                        _dawContext.SetCurrentPresetIndex(0);

                        // Under Ableton the name lists are rebuilt from empty for each device,
                        // because the host Ids and duplicate names they hold belong to the device
                        // that was just selected.
                        if (_dawContext.GetCurrentDaw() == DAW.ABLETONLIVE)
                        {
                            _parametersAlreadySet = new HashSet<int>();
                            _parametersDictByName = new Dictionary<string, List<ParameterInfoSimple>>();
                            _duplicateParameterNames = new HashSet<string>();

                        }

                        // The presets, cleared above, are requested again in both cases. A cached
                        // profile is shown right away, and parameters are requested again in both
                        // cases to refresh the values.
                        bool loadedFromCache = await SetCurrentPlugin(_currentDeviceInfo);
                        await _dawContext.SendGetPresetsAsync();
                        if (!loadedFromCache)
                        {
                            await _dawContext.SendGetParametersAsync();
                        }
                        else
                        {
                            await HandlePluginInfoDone();
                            await _dawContext.SendGetParametersAsync();

                        }

                        // The unique-id map is fetched after the presets and parameters have been
                        // requested. ToDictionary throws if two unique ids share one index, and
                        // the catch then clears both maps, so lookups fall back to matching index
                        // plus offset. When the DAW context reports the configuration file as
                        // outdated, it is rewritten for this plugin's Id.
                        try
                        {
                            (Dictionary<int, int> uniqueIdToIndex, bool configFileNeedsUpdate) = await _dawContext.GetParameterUniqueIdToIndexDictionary(_currentPlugin);
                            _parameterUniqueIdToIndexDict = uniqueIdToIndex;
                            if (_parameterUniqueIdToIndexDict == null)
                            {
                                _parameterIndexToUniqueIdDict = null;
                            }
                            else
                            {
                                // Create reverse dictionary for uniqueId -> index lookup
                                _parameterIndexToUniqueIdDict = _parameterUniqueIdToIndexDict?.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
                            }
                            if (configFileNeedsUpdate)
                            {
                                _logger.LogWarning($"Configuration file is outdated for " + _currentPlugin.Name + " - updating configuration file", _loggerPrefix);
                                await _configurationFileCreatorService.UpdateAbletonAPPCFile(_currentPlugin.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Failed to get parameter unique ID to index dictionary for " + _currentPlugin.Name + ": " + ex.Message, _loggerPrefix);
                            _parameterUniqueIdToIndexDict = null;
                            _parameterIndexToUniqueIdDict = null;
                        }

                        try
                        {
                            // Tells the DAW which parameter names sit on which knob and button of
                            // the current page. A failure here is logged and does not end the
                            // message handling.
                            await _dawContext.SendPageMap(GetPageMap(_currentProfile));
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Failed to send page map for " + _currentPlugin.Name + ": " + ex.Message, _loggerPrefix);
                        }

                        break;
                    }
                case FeedbackType.PluginInfoDone:
                    {
                        // Runs the same page build and device send that a cached profile gets in
                        // the PluginInfo case.
                        await HandlePluginInfoDone();
                        break;
                    }
                case FeedbackType.NoPluginSelected:
                    {
                        // Clears the device page with a message and tells listeners there is no
                        // plugin or profile. The plugin and profile fields themselves keep their
                        // old values.
                        await _deviceCommunicationService.SendClearPageWithTextAsync("No plugin selected", _ledStates, _infoSelectorStates, _dawContext);
                        ProfileDataChanged?.Invoke(this, (null, null));
                        break;
                    }
                case FeedbackType.TrackInfo:
                    {
                        if (feedbackMessage.Data == null)
                        {
                            return;
                        }
                        TrackInfo trackInfo = (TrackInfo)feedbackMessage.Data;
                        _dawContext.SetCurrentTrackInfo(trackInfo);
                        break;
                    }
                case FeedbackType.DawDisconnected:
                    {
                        await _deviceCommunicationService.SendTextPageAsync("No DAW connected", _ledStates);
                        break;
                    }
                case FeedbackType.UndoRedoState:
                    {
                        // Only a changed state is stored. Storing it updates the LEDs and resends
                        // the page, so repeated identical reports cause no redraw.
                        UndoRedoState undoRedoState = (UndoRedoState)feedbackMessage.Data;
                        bool stateChanged = _undoRedoState.GetStatesDifferent(undoRedoState);
                        if (stateChanged)
                        {
                            _undoRedoState = undoRedoState;
                            UpdateLedValues();
                            await _deviceCommunicationService.SendPageAsync(_currentPlugin, _currentProfile, _ledStates, _infoSelectorStates, _dawContext, true);
                        }
                        break;
                    }
                case FeedbackType.PresetInfo:
                    {
                        var presetInfo = (PresetInfo)feedbackMessage.Data;
                        // The DAW answers every request for the presets, and a device reported
                        // twice in a row is asked twice, so a preset already listed is skipped.
                        if (!_dawContext.GetCurrentPresetInfoList().Any(p => p.Index == presetInfo.Index))
                        {
                            _dawContext.AddToCurrentPresetInfoList(presetInfo);
                        }
                        break;
                    }
                default:
                    {
                        _logger.LogWarning($"Unknown feedback message: {feedbackMessage.Data}", _loggerPrefix);
                        break;
                    }

            }
        }

        /// <summary>
        /// Sends one mapping's value to the DAW, using the parameter address that DAW expects.
        /// Nothing is sent without a plugin and a profile. Any exception is logged at debug level
        /// and swallowed, so a failed send does not stop device event handling.
        /// </summary>
        private async Task SendParameterToDaw(ParameterMapping parameterMapping)
        {

            try
            {
                if (_currentPlugin != null && _currentProfile != null && _dawContext != null)
                {

                    DAW currentDaw = _dawContext.GetCurrentDaw();
                    if (currentDaw == DAW.ABLETONLIVE)
                    {
                        // if there exist two parameters with same .Name property, we need to get the offset, because Ableton parameters index parameters differently depending on if the parameter name is only used once or uses duplicate
                        int alternateDawId = 0;
                        if (_parametersDictByName != null && _parametersDictByName.TryGetValue(parameterMapping.Parameter.Name, out var parameterInfos))
                        {
                            if (parameterInfos.Count > 1)
                            {

                                // we need to get the index of the parameter in the list of parameters with the same name - and order that list by Id
                                List<ParameterInfoSimple> parameterInfosOrdered = parameterInfos.OrderBy(p => p.Id).ToList();
                                List<int> allMatchingParameterIdsOrdered = _currentPlugin.Parameters.Where(p => p.Name == parameterMapping.Parameter.Name).OrderBy(p => p.Id).Select(p => p.Id).ToList();
                                // Example: the plugin has two parameters named Gain with Ids 10
                                // and 20, and the host reported Gain entries with Ids 7 and 3. A
                                // mapping with ParameterId 20 is at position 1 of [10, 20], so the
                                // host entry at position 1 of [3, 7] is used and alternateDawId is
                                // 7. With a single host entry its Id is used, and with no known
                                // entry 0 is passed.
                                int occurrence = allMatchingParameterIdsOrdered.IndexOf(parameterMapping.ParameterId);
                                alternateDawId = parameterInfosOrdered[occurrence].Id;
                            }
                            else
                            {
                                alternateDawId = parameterInfos[0].Id;
                            }
                        }

                        await _dawContext.SendParameterChangeAsync(_currentProfile, _currentPlugin, parameterMapping, alternateDawId);
                    }
                    else if (currentDaw == DAW.CUBASE)
                    {
                        // Cubase numbers parameters without the special ones GetParameterMapping adds back with the offset.
                        int cubaseIndex = parameterMapping.Parameter.Index - _dawContext.GetParameterIdOffset(_currentProfile, _currentPlugin, parameterMapping.Parameter.Index);
                        // Example: if GetParameterIdOffset gives 2 for Index 12, Cubase receives
                        // index 10.
                        await _dawContext.SendParameterChangeAsync(_currentProfile, _currentPlugin, parameterMapping, cubaseIndex);
                    }
                    else
                    {
                        // Any other DAW is addressed through the unique-id map fetched at the last
                        // PluginInfo, which is null if that fetch failed.
                        await _dawContext.SendParameterChangeAsync(_currentProfile, _currentPlugin, parameterMapping, _parameterUniqueIdToIndexDict);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogDebug("ERROR: Failed to send parameter change to DAW: " + e.Message, _loggerPrefix);
            }
        }

        /// <summary>
        /// Runs a DAW command from a device switch. Undo and redo are passed straight on.
        /// BypassToggle flips the bypass mapping's boolean and refreshes the LEDs before the DAW is
        /// told, so the light changes without waiting for feedback. With no bypass mapping the
        /// toggle does nothing.
        /// </summary>
        public async Task SendDawCommandAsync(DawCommandType commandType)
        {
            switch (commandType)
            {
                case DawCommandType.Undo:
                    {
                        await _dawContext.SendUndoMessageAsync();
                        break;
                    }
                case DawCommandType.Redo:
                    {
                        await _dawContext.SendRedoMessageAsync();
                        break;
                    }
                case DawCommandType.BypassToggle:
                    {
                        IParameterMapping bypassParameter = GetBypassParameterMapping();
                        if (bypassParameter != null)
                        {
                            bypassParameter.DeviceValue.FlipBooleanValue();
                            UpdateLedValues();

                            DAW currentDaw = _dawContext.GetCurrentDaw();
                            if (currentDaw == DAW.ABLETONLIVE)
                            {
                                // if there exist two parameters with same .Name property, we need to get the offset, because Ableton parameters index parameters differently depending on if the parameter name is only used once or uses duplicate
                                int alternateDawId = 0;
                                // Uses the same matching as SendParameterToDaw. The mapping's
                                // position among the same-named plugin parameters, ordered by Id,
                                // picks the host entry at that position. alternateDawId stays 0
                                // when no host entry with this name is known.
                                if (_parametersDictByName != null && _parametersDictByName.TryGetValue(bypassParameter.Parameter.Name, out var parameterInfos))
                                {
                                    if (parameterInfos.Count > 1)
                                    {

                                        // we need to get the index of the parameter in the list of parameters with the same name - and order that list by Id
                                        List<ParameterInfoSimple> parameterInfosOrdered = parameterInfos.OrderBy(p => p.Id).ToList();
                                        List<int> allMatchingParameterIdsOrdered = _currentPlugin.Parameters.Where(p => p.Name == bypassParameter.Parameter.Name).OrderBy(p => p.Id).Select(p => p.Id).ToList();
                                        int occurrence = allMatchingParameterIdsOrdered.IndexOf(bypassParameter.ParameterId);
                                        alternateDawId = parameterInfosOrdered[occurrence].Id;
                                    }
                                    else
                                    {
                                        alternateDawId = parameterInfos[0].Id;
                                    }
                                }

                                await _dawContext.SendBypassMessageAsync(bypassParameter, alternateDawId);
                            }
                            else if (currentDaw == DAW.CUBASE)
                            {
                                int cubaseIndex = bypassParameter.Parameter.Index - _dawContext.GetParameterIdOffset(_currentProfile, _currentPlugin, bypassParameter.Parameter.Index);
                                await _dawContext.SendBypassMessageAsync(bypassParameter, cubaseIndex);
                            }
                            else
                            {
                                await _dawContext.SendBypassMessageAsync(bypassParameter);
                            }
                        }
                        break;
                    }
            }
        }


        /// <summary>
        /// A positive count moves to the next track and any other count, zero included, to the
        /// previous one. The signed count is passed on unchanged in both cases.
        /// </summary>
        public async Task ChangeTrack(int trackIndexToMove)
        {
            if (trackIndexToMove > 0)
                await _dawContext.NextTrack(trackIndexToMove);
            else
                await _dawContext.PreviousTrack(trackIndexToMove);
        }


        /// <summary>
        /// A positive count moves to the next device and any other count, zero included, to the
        /// previous one. The signed count is passed on unchanged.
        /// </summary>
        public async Task ChangeDevice(int deviceIndexToMove)
        {
            if (deviceIndexToMove > 0)
                await _dawContext.NextDevice(deviceIndexToMove);
            else
                await _dawContext.PreviousDevice(deviceIndexToMove);
        }

        /// <summary>
        /// Applies full parameter info from the DAW to the profile. Nothing happens without a
        /// plugin and a profile, for a profile named Not-Scanned, or for a special parameter that
        /// HandleSpecialParameter has already mapped.
        /// </summary>
        private void SetParameter(ParameterInfo parameterInfo)
        {
            if (_currentPlugin == null || _currentProfile == null)
            {
                return;
            }


            if (_currentProfile.Name == "Not-Scanned")
            {
                return;
            }


            if (HandleSpecialParameter(parameterInfo) != null)
            {
                return;
            }

            if (_dawContext.GetCurrentDaw() == DAW.ABLETONLIVE)
            {
                // _parametersAlreadySet.Add returns false for an Id that was already seen, so each
                // host Id adds at most one entry to its name's list. The second entry for a name
                // marks it as a duplicate, and later entries leave the set as it is.
                if (_parametersAlreadySet != null && _parametersAlreadySet.Add(parameterInfo.Id))
                {
                    // insert into dictionary here
                    if (_parametersDictByName != null && parameterInfo.Name != null)
                    {
                        if (_parametersDictByName.TryGetValue(parameterInfo.Name, out var paramList))
                        {
                            paramList.Add(
                                new ParameterInfoSimple
                                {
                                    Id = parameterInfo.Id,
                                    Name = parameterInfo.Name,
                                    Value = parameterInfo.Value,
                                    DisplayValue = parameterInfo.DisplayValue,
                                    Enabled = parameterInfo.Enabled
                                });
                            if (paramList.Count == 2)
                            {
                                // this is the second occurrence of this parameter name, so add to the hashset of names that are duplicates
                                _duplicateParameterNames?.Add(parameterInfo.Name);
                            }
                        }
                        else
                        {
                            _parametersDictByName[parameterInfo.Name] = new List<ParameterInfoSimple>()
                        {
                            new ParameterInfoSimple
                            {
                                Id = parameterInfo.Id,
                                Name = parameterInfo.Name,
                                Value = parameterInfo.Value,
                                DisplayValue = parameterInfo.DisplayValue,
                                Enabled = parameterInfo.Enabled
                            }
                        };
                        }
                    }
                }

            }


            // A null result means there is no profile, no pages, or a first page with no mapping
            // list. The info is then dropped.
            List<IParameterMapping> parameterMappings = GetParameterMappings(parameterInfo);

            if (parameterMappings == null)
            {
                return;
            }

            if (parameterMappings.Count == 0)
            {
                // An unmatched parameter gets a new mapping only for a DAW-native plugin on the
                // N-Default profile whose structure is not enforced. For every other plugin or
                // profile it is ignored.
                if (_pluginProfileService.PluginIsDAWNative(_currentPlugin) && _currentProfile.Name == "N-Default")
                {
                    // If NDefault profile exists, don't create new parameters for plugins with enforced structure
                    if (IsPluginWithEnforcedStructure(_currentPlugin))
                        return;

                    IParameterMapping parameterMapping = CreateNewParameterWithDeviceValue(parameterInfo);
                    SetParameterData(parameterInfo, parameterMapping);
                }
                else
                {
                    return;
                }

            }
            else
            {
                // Each matching mapping takes the host's name, range, value, text and enabled
                // state. It then reconfigures itself from that device value, and SetParameterData
                // applies the info and may raise ParameterMappingChanged.
                foreach (IParameterMapping parameterMapping in parameterMappings)
                {
                    parameterMapping.Parameter.Name = parameterInfo.Name;
                    parameterMapping.DeviceValue.MinValue = parameterInfo.Min;
                    parameterMapping.DeviceValue.MaxValue = parameterInfo.Max;
                    parameterMapping.DeviceValue.CurrentValue = parameterInfo.Value;
                    parameterMapping.DeviceValue.ValueString = parameterInfo.DisplayValue;
                    parameterMapping.DeviceValue.Enabled = parameterInfo.Enabled;
                    parameterMapping.ConfigureFromDeviceValue();
                    SetParameterData(parameterInfo, parameterMapping);
                }

                return;
            }
        }

        private bool IsPluginWithEnforcedStructure(Plugin plugin)
        {
            return _pluginProfileService.PluginHasEnforcedStructure(plugin);
        }

        /// <summary>
        /// Handles a lightweight value update. Under Ableton it records the host entry the way
        /// SetParameter does, then writes the update into every matching mapping. It returns an
        /// empty list, never null, when nothing matches, so callers can filter the result directly.
        /// </summary>
        private List<IParameterMapping> SetParameterSimple(ParameterInfoSimple parameterInfo)
        {
            if (_dawContext.GetCurrentDaw() == DAW.ABLETONLIVE)
            {
                if (_parametersAlreadySet != null && _parametersAlreadySet.Add(parameterInfo.Id))
                {
                    // insert into dictionary here
                    if (_parametersDictByName != null && parameterInfo.Name != null)
                    {
                        if (_parametersDictByName.TryGetValue(parameterInfo.Name, out var paramList))
                        {
                            paramList.Add(parameterInfo);
                            if (paramList.Count == 2)
                            {
                                // this is the second occurrence of this parameter name, so add to the hashset of names that are duplicates
                                _duplicateParameterNames?.Add(parameterInfo.Name);
                            }
                        }
                        else
                        {
                            _parametersDictByName[parameterInfo.Name] = new List<ParameterInfoSimple>() { parameterInfo };
                        }
                    }
                }

            }


            List<IParameterMapping> parameterMappings = GetParameterMappings(parameterInfo);

            if (parameterMappings == null || parameterMappings.Count == 0)
            {
                return new List<IParameterMapping>();
            }
            else
            {
                // check if ignoring feedback:
                bool ignoringFeedback = false;
                foreach (IParameterMapping parameterMapping in parameterMappings)
                {
                    // For a knob that was just turned on the device, the suppressor reports
                    // feedback as ignored. SetParameterData then keeps the knob's own value and
                    // still takes the display text, so the value set by the turn is not
                    // overwritten.
                    if (parameterMapping.ControlType == ControlType.Knob)
                    {
                        ignoringFeedback = _feedbackSuppressor.IsIgnoringFeedback(parameterMapping.DeviceIndex);
                    }
                    SetParameterData(parameterInfo, parameterMapping, ignoringFeedback);
                }
                return parameterMappings;
            }
        }

        /// <summary>
        /// Public single-match lookup. Only Id and Name are copied into the simple form, because
        /// those are the only fields the lookup reads.
        /// </summary>
        public IParameterMapping GetParameterMapping(ParameterInfo parameterInfo)
        {
            var simpleInfo = new ParameterInfoSimple { Id = parameterInfo.Id, Name = parameterInfo.Name };
            return GetParameterMapping(simpleInfo);
        }

        /// <summary>
        /// Finds the first mapping on any page whose Parameter.Index equals the host Id plus the
        /// DAW offset, and treats Id -1 as the bypass. Returns null when there is no profile, no
        /// pages, or a first page without a mapping list.
        /// </summary>
        private IParameterMapping GetParameterMapping(ParameterInfoSimple parameterInfo)
        {
            // get parameter on current profile where profile id matches current profile id, and device index matches device index
            if (_currentProfile != null)
            {
                if (_currentProfile.ProfilePages == null || _currentProfile.ProfilePages.Count == 0 || _currentProfile.ProfilePages.FirstOrDefault().ParameterMappings == null)
                {
                    return null;
                }

                if (parameterInfo.Id == -1)
                {
                    return GetBypassParameterMapping();
                }

                // The host Id is shifted by a DAW-specific offset before it is compared with
                // Parameter.Index. CreateNewParameterWithDeviceValue adds the same offset for
                // special parameters.
                int parameterId = parameterInfo.Id + _dawContext.GetParameterIdOffset(_currentProfile, _currentPlugin, parameterInfo.Id);

                // Example: host Id 5 with an offset of 2 matches the first mapping whose
                // Parameter.Index is 7.
                return _currentProfile.ProfilePages
                    .SelectMany(p => p.ParameterMappings)
                    .Where(p => p.Parameter.Index == parameterId)
                    .FirstOrDefault();
            }
            else
            {
                return null;
            }
        }

        private List<IParameterMapping> GetParameterMappings(ParameterInfo parameterInfo)
        {
            var simpleInfo = new ParameterInfoSimple { Id = parameterInfo.Id, Name = parameterInfo.Name };
            return GetParameterMappings(simpleInfo);
        }

        /// <summary>
        /// Returns every mapping a host parameter feeds, which can be several when one parameter is
        /// placed on more than one page or control. Returns null rather than an empty list when
        /// there is no profile or no usable pages, and callers treat null as nothing to do.
        /// </summary>
        private List<IParameterMapping> GetParameterMappings(ParameterInfoSimple parameterInfo)
        {
            List<IParameterMapping> parameterMappings = new List<IParameterMapping>();
            // get parameter on current profile where profile id matches current profile id, and device index matches device index
            if (_currentProfile != null)
            {
                if (_currentProfile.ProfilePages == null || _currentProfile.ProfilePages.Count == 0 || _currentProfile.ProfilePages.FirstOrDefault().ParameterMappings == null)
                {
                    return null;
                }


                // Id -1, or "Device On" under Ableton, stands for the bypass. If no bypass
                // mapping exists, the lookup falls through to the normal matching below.
                if (parameterInfo.Id == -1 || ((_dawContext.GetCurrentDaw() == DAW.ABLETONLIVE) && parameterInfo.Name == "Device On"))
                {
                    IParameterMapping parameterMapping = GetBypassParameterMapping();
                    if (parameterMapping != null)
                    {
                        parameterMappings.Add(parameterMapping);
                        return parameterMappings;
                    }
                }

                // Under Ableton, feedback is matched by Parameter.Name rather than by Index. A
                // single match, or none, is returned as it is.
                if (_dawContext.GetCurrentDaw() == DAW.ABLETONLIVE)
                {
                    // Find ALL parameters with the same name, not just the first one
                    parameterMappings = _currentProfile.ProfilePages
                        .SelectMany(p => p.ParameterMappings)
                        .Where(pm => pm.Parameter.Name == parameterInfo.Name)
                        .Cast<IParameterMapping>()
                        .ToList();

                    if (parameterMappings.Count <= 1)
                    {
                        return parameterMappings;
                    }

                    // Example: the host reported Gain entries with Ids 3 and 7, and feedback
                    // arrives for Id 7. Ordered by Id the host list is [3, 7], so occurrence is 1,
                    // and only the second Gain mapping ordered by ParameterId is kept. A name the
                    // host reported only once keeps all its mappings, for example one parameter
                    // placed on two pages.
                    if (_duplicateParameterNames != null && _duplicateParameterNames.Contains(parameterInfo.Name))
                    {
                        // we need to get the index of the parameter in the list of parameters with the same name - and order that list by Id
                        var parameterMappingsOrdered = parameterMappings.OrderBy(p => p.ParameterId);

                        if (_parametersDictByName != null && _parametersDictByName.TryGetValue(parameterInfo.Name, out var parameterInfosNamesList))
                        {
                            if (parameterInfosNamesList != null && parameterInfosNamesList.Count > 0)
                            {
                                ParameterInfoSimple parameterInfoSelected = parameterInfosNamesList.Where(p => p.Id == parameterInfo.Id).FirstOrDefault();
                                if (parameterInfoSelected != null)
                                {
                                    // occurrence is the position among the host entries ordered
                                    // by Id, as the mappings are ordered by ParameterId, so the
                                    // two line up whatever order the host reports them in.
                                    int occurrence = parameterInfosNamesList.OrderBy(p => p.Id).ToList().IndexOf(parameterInfoSelected);
                                    parameterMappings = parameterMappingsOrdered.Where((p, index) => index == occurrence).ToList();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With a unique-id map, the host Id minus one is the index key. Example: Id 5
                    // looks up index 4, and if that maps to unique id 1234, mappings whose
                    // Parameter.UniqueId is "1234" match. An Id with no entry matches nothing.
                    if (_currentPlugin != null && _parameterIndexToUniqueIdDict != null)
                    {
                        parameterMappings = _currentProfile.ProfilePages
                            .SelectMany(p => p.ParameterMappings)
                            .Where(p => _parameterIndexToUniqueIdDict.ContainsKey(parameterInfo.Id - 1) && p.Parameter.UniqueId == _parameterIndexToUniqueIdDict[parameterInfo.Id - 1].ToString())
                            .Cast<IParameterMapping>()
                            .ToList();
                    }
                    else
                    {
                        // Find ALL parameters with the same index, not just the first one
                        int parameterId = parameterInfo.Id + _dawContext.GetParameterIdOffset(_currentProfile, _currentPlugin, parameterInfo.Id);

                        parameterMappings = _currentProfile.ProfilePages
                            .SelectMany(p => p.ParameterMappings)
                            .Where(p => p.Parameter.Index == parameterId)
                            .Cast<IParameterMapping>()
                            .ToList();
                    }

                    // When the index match finds several mappings, the known unique id narrows
                    // them to the ones for that exact parameter.
                    if (parameterMappings.Count > 1 && _parameterIndexToUniqueIdDict != null && _parameterIndexToUniqueIdDict.TryGetValue(parameterInfo.Id - 1, out int uniqueId))
                    {
                        parameterMappings = parameterMappings.Where(p => p.Parameter.UniqueId == uniqueId.ToString()).ToList();
                    }
                }

                return parameterMappings;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the mapping that acts as the plugin's bypass. It takes the first
        /// ControlType.Bypass mapping on any page, or failing that the first whose parameter has
        /// the Bypass flag. Returns null when there is no profile or no usable pages.
        /// </summary>
        private IParameterMapping GetBypassParameterMapping()
        {
            if (_currentProfile != null)
            {
                if (_currentProfile.ProfilePages == null || _currentProfile.ProfilePages.Count == 0 || _currentProfile.ProfilePages.FirstOrDefault().ParameterMappings == null)
                {
                    return null;
                }


                ParameterMapping parameterMapping = _currentProfile.ProfilePages
                    .SelectMany(p => p.ParameterMappings)
                    .Where(p => p.ControlType == ControlType.Bypass)
                    .FirstOrDefault();

                if (parameterMapping == null)
                {
                    // Maybe the bypass parameter is the "Device On" parameter - Generic LV2 Plugins use Device On as bypass
                    parameterMapping = _currentProfile.ProfilePages
                        .SelectMany(p => p.ParameterMappings)
                        .Where(p => p.Parameter.Bypass)
                        .FirstOrDefault();
                }



                return parameterMapping;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Has the same guards as GetBypassParameterMapping and returns the first
        /// ControlType.PresetBank mapping on any page.
        /// </summary>
        private IParameterMapping GetPresetBankParameterMapping()
        {
            if (_currentProfile != null)
            {
                if (_currentProfile.ProfilePages == null || _currentProfile.ProfilePages.Count == 0 || _currentProfile.ProfilePages.FirstOrDefault().ParameterMappings == null)
                {
                    return null;
                }


                return _currentProfile.ProfilePages
                    .SelectMany(p => p.ParameterMappings)
                    .Where(p => p.ControlType == ControlType.PresetBank)
                    .FirstOrDefault();
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Writes host data into one mapping: the value unless IgnoreProcessValue is set, then the
        /// display text and name. Only full ParameterInfo carries a range and an enabled state, and
        /// Id -1 makes the mapping the bypass control. Listeners are told only when the mapping
        /// belongs to the current page. The profile and the mapping must be non-null by the time
        /// the page check runs.
        /// </summary>
        public void SetParameterData<T>(T parameterInfo, IParameterMapping parameterMapping, bool IgnoreProcessValue = false) where T : IParameterInfo
        {
            // slightly different for process value and display value
            if (!IgnoreProcessValue)
            {
                SetParameterProcessValue(parameterMapping, new ParameterInfo { Id = parameterInfo.Id, Name = parameterInfo.Name, Value = parameterInfo.Value });
            }
            SetParameterDisplayValue(parameterMapping, new ParameterInfo { Id = parameterInfo.Id, Name = parameterInfo.Name, DisplayValue = parameterInfo.DisplayValue });

            // set significantly different variables
            if (parameterMapping != null)
            {
                if (parameterInfo is ParameterInfo fullInfo)
                {
                    parameterMapping.DeviceValue.MinValue = fullInfo.Min;
                    parameterMapping.DeviceValue.MaxValue = fullInfo.Max;
                    parameterMapping.DeviceValue.Enabled = fullInfo.Enabled;
                    if (fullInfo.Id == -1)
                    {
                        parameterMapping.ControlType = ControlType.Bypass;
                    }
                    parameterMapping.ConfigureFromDeviceValue();
                }
            }

            var currentPage = _currentProfile.ProfilePages
                .Where(p => p.PageIndex == _currentProfile.currentPageIndex)
                .FirstOrDefault();

            if (currentPage != null && parameterMapping.ProfilePageId == currentPage.Id)
            {
                ParameterMappingChanged?.Invoke(this, parameterMapping);
            }
        }

        /// <summary>
        /// Returns the special mapping when the DAW context handles this parameter. Otherwise it
        /// renames the existing mapping, or creates a new unsorted one when none exists. An
        /// existing mapping changes only its name.
        /// </summary>
        public IParameterMapping SetParameterTitle(ParameterInfo parameterInfo)
        {
            IParameterMapping specialParameterMapping = HandleSpecialParameter(parameterInfo);
            if (specialParameterMapping != null)
            {
                return specialParameterMapping;
            }

            IParameterMapping parameterMapping = GetParameterMapping(parameterInfo);
            if (parameterMapping == null)
            {
                parameterMapping = CreateNewParameterWithDeviceValue(parameterInfo);
            }
            else
            {
                parameterMapping.Parameter.Name = parameterInfo.Name;
            }

            return parameterMapping;
        }

        /// <summary>
        /// Applies a new value. A special parameter returns just its mapping, no profile gives an
        /// empty list, and an unknown parameter gets a new mapping that is returned alone. Each
        /// matched mapping takes the value, recomputes its stepped value for its CurrentSteps, and
        /// is flagged for the next device update.
        /// </summary>
        private List<IParameterMapping> SetParameterProcessValue(ParameterInfo parameterInfo)
        {
            IParameterMapping specialParameterMapping = HandleSpecialParameter(parameterInfo);
            if (specialParameterMapping != null)
            {
                return new List<IParameterMapping>() { specialParameterMapping };
            }

            // Use the new method that returns all mappings for duplicate parameter names (for Ableton)
            List<IParameterMapping> parameterMappings = GetParameterMappings(parameterInfo);
            if (parameterMappings == null)
            {
                return new List<IParameterMapping>();
            }
            if (parameterMappings.Count == 0)
            {
                IParameterMapping parameterMapping = CreateNewParameterWithDeviceValue(parameterInfo);
                parameterMappings.Add(parameterMapping);
                return parameterMappings;
            }

            // Update values for ALL matching parameters
            foreach (IParameterMapping parameterMapping in parameterMappings)
            {
                parameterMapping.DeviceValue.CurrentValue = parameterInfo.Value;
                parameterMapping.DeviceValue.CalculateSteppedValue(parameterMapping.CurrentSteps);
                parameterMapping.DeviceValue.ShouldUpdateOnDevice = true;
            }

            return parameterMappings;
        }

        /// <summary>
        /// Single-mapping form used by SetParameterData. It does no lookup and creates nothing.
        /// </summary>
        private void SetParameterProcessValue(IParameterMapping parameterMapping, ParameterInfo parameterInfo)
        {
            parameterMapping.DeviceValue.CurrentValue = parameterInfo.Value;
            parameterMapping.DeviceValue.CalculateSteppedValue(parameterMapping.CurrentSteps);
            parameterMapping.DeviceValue.ShouldUpdateOnDevice = true;
        }

        /// <summary>
        /// Follows the value version but changes only text. If the special lookup finds no mapping,
        /// the normal lookup below runs and may still create one.
        /// </summary>
        private List<IParameterMapping> SetParameterDisplayValue(ParameterInfo parameterInfo)
        {
            // A display value carries no value (its Value is the default 0), so it must not set one.
            IParameterMapping specialParameterMapping = HandleSpecialParameter(parameterInfo, updateValue: false);
            if (specialParameterMapping != null)
            {
                return new List<IParameterMapping>() { specialParameterMapping };
            }

            // Use the new method that returns all mappings for duplicate parameter names (for Ableton)
            List<IParameterMapping> parameterMappings = GetParameterMappings(parameterInfo);
            if (parameterMappings == null)
            {
                return new List<IParameterMapping>();
            }
            if (parameterMappings.Count == 0)
            {
                IParameterMapping parameterMapping = CreateNewParameterWithDeviceValue(parameterInfo);
                parameterMappings.Add(parameterMapping);
                return parameterMappings;
            }

            // Update display values for ALL matching parameters
            foreach (IParameterMapping parameterMapping in parameterMappings)
            {
                parameterMapping.DeviceValue.ValueString = parameterInfo.DisplayValue;
                parameterMapping.DeviceValue.ShouldUpdateOnDevice = true;
            }

            return parameterMappings;
        }

        /// <summary>
        /// Also renames the mapping, taking the host's current name from the display update.
        /// </summary>
        private void SetParameterDisplayValue(IParameterMapping parameterMapping, ParameterInfo parameterInfo)
        {
            parameterMapping.Parameter.Name = parameterInfo.Name;
            parameterMapping.DeviceValue.ValueString = parameterInfo.DisplayValue;
            parameterMapping.DeviceValue.ShouldUpdateOnDevice = true;
        }

        /// <summary>
        /// Creates a mapping for a host parameter that nothing matches yet. It has no hardware
        /// control (DeviceIndex -1) and goes on the unsorted page, PageIndex -1, which CreatePages
        /// later splits into real pages. Without an unsorted page it goes on the first page, and a
        /// profile with no pages first gets an initial page.
        /// </summary>
        private IParameterMapping CreateNewParameterWithDeviceValue(ParameterInfo parameterInfo)
        {
            #region Reworkings

            if (_dawContext.HandleSpecialParameter(parameterInfo))
            {
                // This adds the same offset as the lookups, so the stored Index matches what
                // GetParameterMapping will compute later. The incoming ParameterInfo is modified
                // in place.
                parameterInfo.Id = parameterInfo.Id + _dawContext.GetParameterIdOffset(_currentProfile, _currentPlugin, parameterInfo.Id);
            }


            #endregion


            Parameter parameter = new Parameter
            {
                Index = parameterInfo.Id,
                Name = parameterInfo.Name,
                Discrete = parameterInfo.Quantized,
                Automatable = true,
            };

            ParameterMapping parameterMapping = new ParameterMapping
            {
                Parameter = parameter,
                DeviceIndex = -1,
                DeviceValue = new Core.Models.DeviceValue
                {
                    MinValue = parameterInfo.Min,
                    MaxValue = parameterInfo.Max,
                    CurrentValue = parameterInfo.Value,
                    ValueString = parameterInfo.DisplayValue,
                    Enabled = parameterInfo.Enabled,
                }
            };

            // DAW-native plugins infer the mapping's types from the native parameter before
            // ConfigureFromDeviceValue runs. The DAW context may still override the control type
            // afterwards.
            if (_pluginProfileService.PluginIsDAWNative(_currentPlugin))
            {
                parameterMapping.InferTypesFromAbletonNativeParameter();
            }


            parameterMapping.ConfigureFromDeviceValue();

            _dawContext.OverrideParameterControlType(parameterMapping);

            if (_currentProfile.ProfilePages == null || _currentProfile.ProfilePages.Count == 0)
            {
                CreateInitialPage();
            }


            ProfilePage unsortedPage = _currentProfile.ProfilePages.Where(p => p.PageIndex == -1).FirstOrDefault();
            if (unsortedPage != null)
            {
                unsortedPage.ParameterMappings.Add(parameterMapping);
            }
            else
            {
                // Only a mapping that has a hardware index is checked. Using an index already
                // taken on the first page throws, and the caller receives the exception.
                if (parameterMapping.DeviceIndex != -1)
                {
                    if (_currentProfile.ProfilePages.FirstOrDefault().ParameterMappings.Any(p => p.DeviceIndex == parameterMapping.DeviceIndex))
                    {
                        throw new Exception("Parameter with same device index already exists on page");
                    }
                }

                _currentProfile.ProfilePages.FirstOrDefault().ParameterMappings.Add(parameterMapping);
            }
            return parameterMapping;
        }

        /// <summary>
        /// Returns the mapping for a parameter the DAW context treats as special, or null when it
        /// is not special. With updateValue, a mapping with the same name takes the value, and
        /// otherwise a new mapping is created. Callers treat a non-null result as fully handled and
        /// skip their normal path.
        /// </summary>
        private IParameterMapping HandleSpecialParameter(ParameterInfo parameterInfo, bool updateValue = true)
        {
            bool parameterHandled = _dawContext.HandleSpecialParameter(parameterInfo);
            if (parameterHandled)
            {
                IParameterMapping parameterMapping = GetParameterMapping(parameterInfo);
                if (updateValue)
                {
                    if (parameterMapping != null && parameterMapping.Parameter.Name == parameterInfo.Name)
                    {
                        parameterMapping.DeviceValue.CurrentValue = parameterInfo.Value;
                    }
                    else
                    {
                        // With no plugin, or for plugins with an enforced structure, special
                        // parameters get no extra mappings. null tells callers it was not handled.
                        if (_currentPlugin == null || IsPluginWithEnforcedStructure(_currentPlugin))
                            return null;

                        parameterMapping = CreateNewParameterWithDeviceValue(parameterInfo);
                    }
                }


                return parameterMapping;
            }
            return null;
        }



        /// <summary>
        /// Swaps in another profile. Only mappings whose parameter is not automatable are examined.
        /// If the first of them has no device value, every one of them without one gets an empty
        /// DeviceValue, so later code has an object to write into.
        /// </summary>
        public async Task UpdateMappingForProfileAsync(Profile profile)
        {
            _currentProfile = profile;

            // check if we need to create new device values for the profile
            ParameterMapping firstParameter = _currentProfile.ProfilePages
                .SelectMany(p => p.ParameterMappings)
                .Where(p => p.Parameter.Automatable == false)
                .FirstOrDefault();

            if (firstParameter != null && firstParameter.DeviceValue == null)
            {
                // create device values for all parameters in profile
                CreateNewDeviceValues(profile);
            }
        }

        private void CreateNewDeviceValues(Profile profile)
        {
            var parameterMappings = profile.ProfilePages
                .SelectMany(p => p.ParameterMappings)
                .Where(p => p.Parameter.Automatable == false)
                .ToList();

            foreach (ParameterMapping parameterMapping in parameterMappings)
            {
                if (parameterMapping.DeviceValue != null)
                {
                    continue;
                }

                DeviceValue deviceValue = new DeviceValue();

                // I shouldn't need to set the values as they should be set through the Configure if they are correctly set

                parameterMapping.DeviceValue = deviceValue;
            }
        }


        /// <summary>
        /// Knob turns are dropped while the fine-tuning holdoff runs. Otherwise each turned knob
        /// starts feedback suppression for its index before its value is mapped, and all knobs in
        /// the packet are mapped concurrently.
        /// </summary>
        private async Task HandleKnobsInEvents(PkgEvents pkgEvents)
        {
            if (!fineTuningChangeHoldoff)
            {
                IEnumerable<Task> knobTasks = pkgEvents.GetKnobsInEvent().Select(async e =>
                {
                    _feedbackSuppressor.StartIgnoringFeedback(e);
                    await MapHardwareToDawAsync(e, pkgEvents.GetKnobValue(e));
                });

                await Task.WhenAll(knobTasks);
            }
        }

        /// <summary>
        /// Switch commands run concurrently, and all of them finish before the encoder presses are
        /// examined.
        /// </summary>
        private async Task HandleSwitchesInEvents(PkgEvents pkgEvents)
        {
            IEnumerable<Task> switchTasks = pkgEvents.GetSwitchesInEvent().Select(async e =>
            {
                // Undo/Redo/Bypass now handled by softkeys (14-31)
                if (e == 14 && pkgEvents.IsStateToggled(e)) // Undo
                {
                    await SendDawCommandAsync(DawCommandType.Undo);
                }
                else if (e == 15 && pkgEvents.IsStateToggled(e)) // Redo
                {
                    await SendDawCommandAsync(DawCommandType.Redo);
                }
                else if (e == 31 && pkgEvents.IsStateToggled(e)) // Bypass
                {
                    await SendDawCommandAsync(DawCommandType.BypassToggle);
                }
            });

            await Task.WhenAll(switchTasks);

            // Switches 12 and 13 are the two encoder presses. A press records the time, and a
            // release within 500 ms flips a mode: 12 the track selector, 13 the preset selector.
            // Example: pressing at 0 ms and releasing at 300 ms toggles the mode, while releasing
            // at 800 ms does not. Fine-tuning stays on while either switch is held.
            if (pkgEvents.GetSwitchesInEvent().Contains(12) || pkgEvents.GetSwitchesInEvent().Contains(13))
            {
                bool encoder1Down = pkgEvents.IsStateToggled(12);
                bool encoder2Down = pkgEvents.IsStateToggled(13);

                if (encoder1Down)
                {
                    encoder1TimeDown = DateTime.Now;
                }
                if (!encoder1Down)
                {
                    if ((DateTime.Now - encoder1TimeDown).TotalMilliseconds < 500)
                    {
                        SetTrackSelectorMode(!trackSelectorMode);
                    }
                }

                if (encoder2Down)
                {
                    encoder2TimeDown = DateTime.Now;
                }
                if (!encoder2Down)
                {
                    if ((DateTime.Now - encoder2TimeDown).TotalMilliseconds < 500)
                    {
                        SetPresetSelectorMode(!presetSelectorMode);
                    }
                }

                SetFineTuningMode(encoder1Down || encoder2Down);
            }

        }

        /// <summary>
        /// Changes fine-tuning mode only when the value differs and a profile exists. The holdoff
        /// starts first, so knob packets during the switch are dropped. Then every mapping on the
        /// current page switches its own fine-tuning and the page is sent again.
        /// </summary>
        private void SetFineTuningMode(bool value)
        {
            if (fineTuningMode != value)
            {
                if (_currentProfile == null)
                {
                    return;
                }

                fineTuningMode = value;

                SetFineTuningChangeHoldoffPeriod();

                if (_currentPlugin != null && _currentProfile != null && _currentProfile.ProfilePages != null)
                {
                    ICollection<ParameterMapping> parameterMappings = _currentProfile.ProfilePages
                        .Where(p => p.PageIndex == _currentProfile.currentPageIndex)
                        .FirstOrDefault()?
                        .ParameterMappings;

                    if (parameterMappings != null)
                    {
                        foreach (ParameterMapping parameterMapping in parameterMappings)
                        {
                            parameterMapping.ChangeFineTuningMode(fineTuningMode);
                        }
                    }
                    // ignore awaiting it
                    _deviceCommunicationService.SendPageAsync(_currentPlugin, _currentProfile, _ledStates, _infoSelectorStates, _dawContext);
                }
            }
        }

        /// <summary>
        /// Because this is async void, the caller does not wait for it. The flag is set at once and
        /// cleared after the 200 ms delay.
        /// </summary>
        private async void SetFineTuningChangeHoldoffPeriod()
        {
            fineTuningChangeHoldoff = true;
            await Task.Delay(200);
            fineTuningChangeHoldoff = false;
        }

        /// <summary>
        /// Flips the left indicator. The page is redrawn here only when no plugin is selected. With
        /// a plugin, the new indicator state goes out with the next page send.
        /// </summary>
        private void SetTrackSelectorMode(bool value)
        {
            if (!(trackSelectorMode == value))
            {
                trackSelectorMode = value;
                _infoSelectorStates.LeftState = trackSelectorMode ? InfoSelector.On : InfoSelector.Off;
                if (_currentPlugin == null)
                {
                    _deviceCommunicationService.SendClearPageWithTextAsync("No plugin selected", _ledStates, _infoSelectorStates, _dawContext);
                }
            }
        }

        /// <summary>
        /// Does the same for the right indicator and preset selection.
        /// </summary>
        private void SetPresetSelectorMode(bool value)
        {
            if (!(presetSelectorMode == value))
            {
                presetSelectorMode = value;
                _infoSelectorStates.RightState = presetSelectorMode ? InfoSelector.On : InfoSelector.Off;
                if (_currentPlugin == null)
                {
                    _deviceCommunicationService.SendClearPageWithTextAsync("No plugin selected", _ledStates, _infoSelectorStates, _dawContext);
                }
            }
        }

        /// <summary>
        /// Touch packets without navigation carry the full soft-button state. Button i is mapped as
        /// device index i plus the knob count, with value 1 or 0. Every button is passed on in each
        /// packet, and only a true result from UpdateSteppedValue sends one to the DAW.
        /// </summary>
        private async Task HandleTouchEvent(PkgEvents pkgEvents)
        {
            if (pkgEvents.GetTouchInEvent())
            {
                if (pkgEvents.GetNavigation() == Navigation.None)
                {
                    List<bool> softButtonStates = pkgEvents.GetSoftButtonStates();

                    for (int i = 0; i < softButtonStates.Count; i++)
                    {
                        await MapHardwareToDawAsync(i + GarrotiaDeviceInfo.NumberOfKnobs, softButtonStates[i] ? (ushort)1 : (ushort)0);

                        ParameterMapping parameterMapping = _currentProfile?.ProfilePages?
                            .SelectMany(p => p.ParameterMappings)
                            .FirstOrDefault(p => p.DeviceIndex == i + GarrotiaDeviceInfo.NumberOfKnobs);

                        if (parameterMapping != null)
                        {
                            ParameterMappingChanged?.Invoke(this, parameterMapping);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Left and Right step the left encoder, and Up and Down step the right one, with true for
        /// Left and Up. While fine-tuning mode is on, navigation does nothing.
        /// </summary>
        private void HandleNavigationEvent(PkgEvents pkgEvents)
        {
            Navigation navigation = pkgEvents.GetNavigation();
            if (fineTuningMode)
            {

            }
            else
                switch (navigation)
                {
                    case Navigation.Left:
                        _encoderHandlerLeft.OnEncoderTurned(true);
                        break;
                    case Navigation.Right:
                        _encoderHandlerLeft.OnEncoderTurned(false);
                        break;
                    case Navigation.Up:
                        _encoderHandlerRight.OnEncoderTurned(true);
                        break;
                    case Navigation.Down:
                        _encoderHandlerRight.OnEncoderTurned(false);
                        break;
                }
        }

        /// <summary>
        /// In track selector mode the left encoder moves through tracks, and otherwise through
        /// devices on the track, by the handler's signed count.
        /// </summary>
        private async void EncoderLeftValueChanged(object sender, int e)
        {
            if (trackSelectorMode)
            {
                await ChangeTrack(e);
            }
            else
            {
                await ChangeDevice(e);
            }
        }

        private async void EncoderRightValueChanged(object sender, int e)
        {
            // In preset selector mode, a right-encoder turn moves through the preset list the DAW
            // reported, and the page is sent again so the device shows the new preset's name.
            if (presetSelectorMode)
            {
                await _dawContext.ChangePreset(_dawContext.GetCurrentPresetIndex() + e);
                await _deviceCommunicationService.SendPageAsync(_currentPlugin, _currentProfile, _ledStates, _infoSelectorStates, _dawContext);
            }
            else
            {
                await ChangePageAsync(e);
            }
        }

        /// <summary>
        /// Moves by a signed number of pages, clamped to the list. Example: on page 2 of three
        /// pages, +5 gives min(7, 2) = 2 and stays put, while -4 gives max(-2, 0) = 0. Pages are
        /// found by PageIndex but clamped by list count, so page indices must run from 0 to
        /// Count-1. After the move the LEDs, page, listeners and DAW page map are all updated.
        /// </summary>
        public async Task ChangePageAsync(int pageIndexDifferenceToNavigate)
        {
            if (_currentProfile == null)
            {
                return;
            }

            var currentPage = _currentProfile.ProfilePages
                .Where(p => p.PageIndex == _currentProfile.currentPageIndex)
                .FirstOrDefault();

            if (currentPage == null)
            {
                return;
            }

            int newPageIndex = Math.Max(Math.Min(_currentProfile.currentPageIndex + pageIndexDifferenceToNavigate, _currentProfile.ProfilePages.Count - 1), 0);
            if (newPageIndex >= 0 && newPageIndex < _currentProfile.ProfilePages.Count)
            {
                _currentProfile.currentPageIndex = newPageIndex;
            }
            else
            {
                return;
            }


            UpdateLedValues();
            await _deviceCommunicationService.SendPageAsync(_currentPlugin, _currentProfile, _ledStates, _infoSelectorStates, _dawContext, true);
            ProfileDataChanged?.Invoke(this, (_currentPlugin, _currentProfile));
            await _dawContext.SendPageMap(GetPageMap(_currentProfile));

        }

        /// <summary>
        /// Lets the profile service choose the plugin and profile for the device, and returns
        /// whether they came from cache. The profile gets the device's track and plugin indices,
        /// beingSetup is set, and steps are set from the plugin. The page is sent only when the
        /// profile already has pages. With no plugin it returns false and leaves the profile field
        /// as it was.
        /// </summary>
        private async Task<bool> SetCurrentPlugin(DeviceInfo deviceInfo)
        {
            bool loadedFromCache = await _pluginProfileService.SetCurrentPlugin(deviceInfo);
            _currentPlugin = _pluginProfileService.GetCurrentPlugin();


            if (_currentPlugin == null)
            {
                return false;
            }

            _currentProfile = _pluginProfileService.GetCurrentProfile();

            // Update track and plugin info
            _currentProfile.trackIndex = deviceInfo.TrackIndex;
            _currentProfile.pluginIndex = deviceInfo.PluginIndex;

            _currentProfile.beingSetup = true;
            _currentProfile.SetSteps(_currentPlugin);

            // Set up background image
            BackgroundImage backgroundImage = _pluginProfileService.GetCurrentBackgroundImage();
            if (backgroundImage != null)
            {
                // The plugin records the current background image's Id.
                // HandleBackgroundImageRequestAsync later answers only requests for this same Id.
                _currentPlugin.BackgroundImageId = (uint)backgroundImage.Id;
            }

            // Update on device if profile exists
            if (_currentProfile.ProfilePages != null && _currentProfile.ProfilePages.Count > 0)
            {
                UpdateLedValues();
                await _deviceCommunicationService.SendPageAsync(_currentPlugin, _currentProfile, _ledStates, _infoSelectorStates, _dawContext, true);
            }

            ProfileDataChanged?.Invoke(this, (_currentPlugin, _currentProfile));

            return loadedFromCache;
        }

        public void CreateInitialPage()
        {
            if (_currentProfile != null)
            {
                _currentProfile.ProfilePages = new List<ProfilePage> { DefaultProfileLayoutService.CreateInitialPage() };
            }
        }

        /// <summary>
        /// Splits the unsorted page into real pages for a new profile. It runs only when the first
        /// page has PageIndex -1; otherwise, or without a plugin or profile, it returns at once.
        /// The new pages replace the whole list, and the profile and parameters are saved and
        /// cached. It returns true whenever it does not throw.
        /// </summary>
        public async Task<bool> CreatePages()
        {
            if (_currentPlugin == null || _currentProfile == null || _currentProfile.ProfilePages == null || _currentProfile.ProfilePages.ElementAt(0).PageIndex != -1)
            {
                return true;
            }

            // put all the parameters in here:
            ProfilePage tempPage = _currentProfile.ProfilePages
                .Where(p => p.PageIndex == -1)
                .FirstOrDefault();

            if (tempPage == null)
            {
                throw new Exception("No unsorted page found. This should have been created by now.");
            }

            List<ProfilePage> pages = DefaultProfileLayoutService.CreatePages(tempPage.ParameterMappings.Cast<IParameterMapping>().ToList());

            // remove tempPage from profile:
            _currentProfile.ProfilePages.Remove(tempPage);
            // add new pages
            _currentProfile.ProfilePages = pages;


            await _pluginProfileService.SaveProfileAndParametersInDatabase(_currentPlugin, _currentProfile, _pluginProfileService.PluginIsDAWNative(_currentPlugin));

            _pluginProfileService.SetProfileInCache(_currentProfile);




            return true;
        }


        /// <summary>
        /// Refreshes the three LED slots this class owns from the undo/redo state and the bypass
        /// mapping. Callers run it before page sends so the lights match. Slot 2 keeps its old
        /// value when there is no bypass mapping.
        /// </summary>
        private void UpdateLedValues()
        {
            if (_dawContext.GetCurrentDaw() == DAW.ABLETONLIVE)
            {
                // Slots 0 and 1 follow undo and redo availability only under Ableton. Other
                // DAWs keep them lit at full strength.
                _ledStates.values[0] = _undoRedoState.CanUndo ? (byte)ledStrength : (byte)0;
                _ledStates.values[1] = _undoRedoState.CanRedo ? (byte)ledStrength : (byte)0;
            }
            else
            {
                _ledStates.values[0] = (byte)ledStrength;
                _ledStates.values[1] = (byte)ledStrength;
            }

            IParameterMapping parameterMapping = GetBypassParameterMapping();
            if (parameterMapping != null)
            {
                if (_dawContext.GetCurrentDaw() == DAW.ABLETONLIVE)
                {
                    // Under Ableton the bypass value is read inverted: true dims the light.
                    // Elsewhere true lights it fully.
                    _ledStates.values[2] = parameterMapping.DeviceValue.GetBooleanValue() ? (byte)ledDimmedStrength : (byte)ledStrength;
                }
                else
                {
                    _ledStates.values[2] = parameterMapping.DeviceValue.GetBooleanValue() ? (byte)ledStrength : (byte)ledDimmedStrength;
                }
            }
        }

        /// <summary>
        /// Answers a device request for a background image only when the requested Id matches the
        /// current image. Requests for any other Id are ignored.
        /// </summary>
        public async Task HandleBackgroundImageRequestAsync(PkgImageRequest pkgImageRequest)
        {
            _logger.LogDebug($"BackgroundImage request received for id {pkgImageRequest.ImgId}", _loggerPrefix);

            uint backgroundImageId = pkgImageRequest.ImgId;

            BackgroundImage backgroundImage = _pluginProfileService.GetCurrentBackgroundImage();
            if (backgroundImage != null && backgroundImage.Id == backgroundImageId)
            {
                // One image send runs at a time. Requests during a send are queued and sent when
                // the running send ends.
                lock (backgroundImagesToSendQueue)
                {
                    if (backgroundImageTask == null || backgroundImageTask.IsCompleted)
                    {
                        backgroundImageTask = SendBackgroundImagesAsync(backgroundImage);
                    }
                    else
                    {
                        backgroundImagesToSendQueue.Enqueue(backgroundImage);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the image, then the images queued meanwhile. The task is cleared under the lock
        /// when the queue is empty, so a later request starts a new send instead of queueing.
        /// </summary>
        private async Task SendBackgroundImagesAsync(BackgroundImage backgroundImage)
        {
            // If SendBackgroundImageAsync throws, the loop ends with backgroundImageTask still set
            // but faulted. IsCompleted is true for a faulted task, so the next request starts a
            // new send.
            while (true)
            {
                await _deviceCommunicationService.SendBackgroundImageAsync(backgroundImage);
                lock (backgroundImagesToSendQueue)
                {
                    if (!backgroundImagesToSendQueue.TryDequeue(out backgroundImage))
                    {
                        backgroundImageTask = null;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Bypass mappings count as being on every page, so their feedback always reaches the
        /// device. Any other mapping must be in the current page's mapping list.
        /// </summary>
        private bool IsParameterMappingOnCurrentPage(IParameterMapping parameterMapping)
        {
            if (parameterMapping.ControlType == ControlType.Bypass)
            {
                return true;
            }
            return _currentProfile.ProfilePages.Where(p => p.PageIndex == _currentProfile.currentPageIndex).FirstOrDefault().ParameterMappings.Contains(parameterMapping);
        }

        private List<IParameterMapping> GetParameterMappingsOnCurrentPage(List<IParameterMapping> parameterMappings)
        {
            return parameterMappings.Where(p => IsParameterMappingOnCurrentPage(p)).ToList();
        }

        /// <summary>
        /// Finishes loading a device and needs both a profile and a plugin. DAW-native plugins get
        /// pages built from the unsorted page, and Max4Live ones without a background get the
        /// Ableton default. Then the LEDs, the page and the listeners are updated.
        /// </summary>
        private async Task HandlePluginInfoDone()
        {
            if (_currentProfile == null)
            {
                return;
            }
            if (_currentPlugin == null)
            {
                return;
            }

            if (_pluginProfileService.PluginIsDAWNative(_currentPlugin))
            {
                // correct background here for Max4Live:
                if (_currentPlugin.Format == PluginFormat.Max4Live && _currentPlugin.BackgroundImageId == 0)
                {
                    _currentPlugin.BackgroundImageId = (uint)DefaultBackgroundImages.AbletonDefault;
                }

                await CreatePages();
            }

            UpdateLedValues();
            await _deviceCommunicationService.SendPageAsync(_currentPlugin, _currentProfile, _ledStates, _infoSelectorStates, _dawContext, true);

            ProfileDataChanged?.Invoke(this, (_currentPlugin, _currentProfile));

        }

        /// <summary>
        /// Applies edited look settings, but only for the current plugin. Background and colors are
        /// copied and the page is resent. With backgroundShouldUpdate, the image is fetched and
        /// sent, followed by SendBackgroundImageRequestAsync with its Id.
        /// </summary>
        public async Task UpdatePluginData(Plugin plugin, bool backgroundShouldUpdate)
        {
            if (_currentPlugin == null || _currentPlugin.Id != plugin.Id)
            {
                return;
            }
            _currentPlugin.BackgroundImageId = plugin.BackgroundImageId;
            _currentPlugin.PrimaryColor = plugin.PrimaryColor;
            _currentPlugin.SecondaryColor = plugin.SecondaryColor;

            if (_currentProfile == null)
            {
                return;
            }

            await _deviceCommunicationService.SendPageAsync(_currentPlugin, _currentProfile, _ledStates, _infoSelectorStates, _dawContext, true);
            if (backgroundShouldUpdate)
            {

                BackgroundImage backgroundImage = await _pluginProfileService.GetBackgroundImageAsync(_currentPlugin.BackgroundImageId);

                if (backgroundImage != null)
                {
                    await _deviceCommunicationService.SendBackgroundImageAsync(backgroundImage);
                    await _deviceCommunicationService.SendBackgroundImageRequestAsync(backgroundImage.Id);
                }
            }
        }


        /// <summary>
        /// Replaces the current plugin's profile with an edited one and requests all parameters
        /// again, so its mappings are refilled with live values. A profile for another plugin is
        /// ignored.
        /// </summary>
        public async Task UpdateProfileData(Profile profile)
        {
            if (_currentPlugin == null || profile.PluginId != _currentPlugin.Id)
            {
                return;
            }
            // The cached plug-in and its old profile would be loaded again when it is selected next.
            _pluginProfileService.InvalidateInCache(_currentDeviceInfo, _currentProfile);
            _currentProfile = profile;

            foreach (ProfilePage page in _currentProfile.ProfilePages)
            {
                foreach (ParameterMapping parameterMapping in page.ParameterMappings)
                {
                    parameterMapping.Steps = parameterMapping.Steps;
                }
            }

            await _dawContext.SendGetParametersAsync();
        }

        /// <summary>
        /// Sets the normal and dimmed LED brightness, which take effect at the next
        /// UpdateLedValues. An unlisted intensity leaves both values unchanged.
        /// </summary>
        public void SetLEDIntensity(LEDIntensity intensity)
        {
            switch (intensity)
            {
                case LEDIntensity.Low:

                    ledDimmedStrength = 4;
                    ledStrength = 12;
                    break;
                case LEDIntensity.Medium:
                    ledDimmedStrength = 7;
                    ledStrength = 50;
                    break;
                case LEDIntensity.High:
                    ledDimmedStrength = 15;
                    ledStrength = 200;
                    break;
            }
        }

        public void SetFineTuningGranularity(FineTuningGranularity fineTuningGranularity)
        {
            switch (fineTuningGranularity)
            {
                case FineTuningGranularity.Fine:
                    break;
                case FineTuningGranularity.Medium:
                    break;
                case FineTuningGranularity.Coarse:
                    break;
            }
        }

        /// <summary>
        /// Builds the name map the DAW receives for the current page. Knobs are keyed by
        /// DeviceIndex and buttons by DeviceIndex minus the knob count, in list order. An empty map
        /// is returned when there is no current page. An Add that throws is logged and that mapping
        /// is skipped.
        /// </summary>
        private PageMap GetPageMap(Profile profile)
        {
            PageMap pageMap = new PageMap();

            if (profile == null || profile.ProfilePages == null || profile.ProfilePages.Count == 0)
            {
                return pageMap;
            }

            var profilePage = profile.ProfilePages.Where(p => p.PageIndex == profile.currentPageIndex).FirstOrDefault();
            if (profilePage == null)
            {
                return pageMap;
            }

            // Example: with a knob count of 12, a page with 14 knob mappings contributes only its
            // first 12.
            var knobParameterMappings = profilePage.ParameterMappings.Where(p => p.ControlType == ControlType.Knob).ToList();
            // trim list of knob parameters down to max 12 parameters, if list is longer than 12
            if (knobParameterMappings.Count > GarrotiaDeviceInfo.NumberOfKnobs)
            {
                knobParameterMappings = knobParameterMappings.Take(GarrotiaDeviceInfo.NumberOfKnobs).ToList();
            }

            var switchParameterMappings = profilePage.ParameterMappings.Where(p => p.ControlType == ControlType.Button).ToList();
            // trim list of switch parameters down to max 12 parameters, if list is longer than 12
            if (switchParameterMappings.Count > GarrotiaDeviceInfo.NumberOfSoftButtons)
            {
                switchParameterMappings = switchParameterMappings.Take(GarrotiaDeviceInfo.NumberOfSoftButtons).ToList();
            }

            // Map knobs (device indices 0-11)
            foreach (ParameterMapping parameterMapping in knobParameterMappings)
            {
                try
                {
                    string parameterName = parameterMapping.Parameter.Name;
                    int knobIndex = parameterMapping.DeviceIndex;
                    pageMap.Knobs.Add(knobIndex, parameterName);
                }
                catch (Exception)
                {
                    _logger.LogError("Error mapping knob " + parameterMapping.Parameter.Name + " to page map", _loggerPrefix);
                }
            }

            // Map buttons (switches and bypass - device indices 12-35)
            foreach (ParameterMapping parameterMapping in switchParameterMappings)
            {
                try
                {
                    string parameterName = parameterMapping.Parameter.Name;
                    int buttonIndex = parameterMapping.DeviceIndex - GarrotiaDeviceInfo.NumberOfKnobs; // Convert back to 0-based (0-11)
                    pageMap.Buttons.Add(buttonIndex, parameterName);
                }
                catch (Exception)
                {
                    _logger.LogError("Error mapping button " + parameterMapping.Parameter.Name + " to page map", _loggerPrefix);
                }
            }

            return pageMap;
        }
    }
}
