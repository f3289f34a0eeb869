/*
 * Connects the application to Ableton Live over OSC. Incoming OSC messages become DAW-neutral
 * feedback messages, and parameter, bypass, navigation, undo and preset requests become outgoing
 * OSC messages. Construction checks the Ableton install and user library, records the remote
 * script configuration through SetupRemoteScript, and queues any errors raised before a listener
 * can attach to ErrorMessageHandler. InitializeConnectionAsync sends the connect message and
 * starts the listen loop, where each message passes through HandleOscMessage and then on to the
 * FeedbackParsed subscribers. The last reported track index and the connected flag are kept
 * between messages, and profile parameter indexes are turned into Ableton ids through
 * GetParameterIdOffset unless a unique-id-to-index map is supplied.
 */
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.Ableton;
using NODE.Infrastructure.DAWCommunication.Protocols;

namespace NODE.Infrastructure.Services
{
    public class AbletonService : IDawService
    {
        private readonly ILoggerService _logger;
        private readonly ISqliteNodeDatabaseService _nodeDatabaseService;
        private readonly ICommunication<OSCAddress> _oscCommunication;
        private readonly AbletonAssistanceService _abletonAssistanceService;
        /// <summary>
        /// Index of the track most recently reported in a Track_info message, and 0 until one
        /// arrives. Device_info messages are stamped with it, so a device report is attributed to
        /// whichever track was reported last.
        /// </summary>
        private int currentTrackIndex;

        /// <summary>
        /// Awaited once per incoming message by the listen loop. When several handlers are
        /// attached, invoking the delegate runs each of them but returns only the last handler's
        /// task, so only that one is awaited.
        /// </summary>
        public event Func<FeedbackMessage, Task>? FeedbackParsed;
        /// <summary>
        /// Handlers attached here receive errors immediately. Errors raised while none are attached
        /// are held in waitingErrorMessages, and that includes every error from the constructor,
        /// because nothing can subscribe before construction ends.
        /// </summary>
        public event EventHandler<(string errorHeader, string errorMessage)>? ErrorMessageHandler;
        public event EventHandler? ActivityFromDaw;

        private readonly string _loggerPrefix = "ABLETON";
        /// <summary>
        /// Set true by any incoming message and false by a Disconnect message or by
        /// DisconnectAsync. IsConnected reports this flag as it stands.
        /// </summary>
        private bool _isConnected = false;

        private bool _abletonUserLibraryFound = false;

        /// <summary>
        /// Errors held until a caller drains them with GetWaitingErrorMessages.
        /// </summary>
        private List<(string title, string message)> waitingErrorMessages = new();

        public AbletonService(ILoggerService loggerService, ISettingsService settingsService, ISqliteNodeDatabaseService nodeDatabaseService, ICommunication<OSCAddress> oscCommunication, AbletonAssistanceService abletonAssistanceService)
        {
            _logger = loggerService;
            _nodeDatabaseService = nodeDatabaseService;
            _abletonAssistanceService = abletonAssistanceService;

            // The user library check and the script setup run only when Ableton is installed.
            // Otherwise construction goes straight to the OSC check and reports no library error.
            if (_abletonAssistanceService.IsAbletonInstalled())
            {
                try
                {
                    // An exception here is treated like a missing library: it is logged and
                    // reported, and the flag stays false, so the script setup below is skipped.
                    _abletonUserLibraryFound = _abletonAssistanceService.CheckAbletonUserLibraryExists(_abletonAssistanceService.GetAbletonUserLibraryPath());
                    if (!_abletonUserLibraryFound)
                    {
                        _logger.LogError("Ableton Live user library path is not valid or does not contain the expected 'Defaults' folder'.", _loggerPrefix);
                        HandleErrorMessage("Ableton Live User Library Not Found", "Please go to Settings in N.O.D.E and verify that the path to your Ableton Live User Library is correctly registered. You can find the correct location in Ableton Live > Settings > Library.");
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.LogError("Failed to check Ableton user library path: " + ex.Message, _loggerPrefix);
                    HandleErrorMessage("Ableton Live User Library Not Found", "Please go to Settings in N.O.D.E and verify that the path to your Ableton Live User Library is correctly registered. You can find the correct location in Ableton Live > Settings > Library.");
                }
                // SetupRemoteScript needs the library to locate the MIDI Remote Scripts folder.
                // Its failures are only logged and are not queued as user-visible errors.
                if (_abletonUserLibraryFound)
                {
                    try
                    {
                        SetupRemoteScript();
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError("Failed to create configuration file job for Ableton MIDI Remote Scripts: " + ex.Message, _loggerPrefix);
                    }
                }
            }
            // Assigned after the Ableton checks, which do not use the OSC channel.
            _oscCommunication = oscCommunication;

            // An OSC initialization failure goes into the same error queue, because no
            // ErrorMessageHandler subscriber can exist yet during construction.
            if (_oscCommunication.InitializationFailed)
            {
                HandleErrorMessage("OSC Initialization Error", _oscCommunication.InitializationError);
            }
        }


        /// <summary>
        /// Keeps exactly one AbletonRemoteScriptsFile configuration record in step with the bundled script
        /// version (none while the Remote Scripts folder cannot be found). The status is set to
        /// Pending when the record is first created, when the
        /// file is missing, or when the recorded version differs from the source version.
        /// </summary>
        public void SetupRemoteScript()
        {
            //first look up version of the source file
            string versionString = _abletonAssistanceService.GetMidiRemoteScriptSourceVersion();

            //NOW look for the installed Garrotia script
            //Check for Configuration File object

            List<ConfigurationFile> configFiles = _nodeDatabaseService.GetConfigurationFilesByType(ConfigurationFileType.AbletonRemoteScriptsFile);
            // No record yet, so one is created in Pending state, but only if the scripts folder
            // can be found. Otherwise nothing is stored, and the next call tries again.
            if (configFiles.Count == 0)
            {
                //Create it
                string abletonMidiScriptsFolderPath = _abletonAssistanceService.FindAbletonMidiRemoteScriptsFolder();
                if (string.IsNullOrEmpty(abletonMidiScriptsFolderPath))
                {
                    _logger.LogError("Unable to find Ableton MIDI Remote Scripts folder - user library might not be set correct - skipping copy of Garrotia script.", _loggerPrefix);
                    return;
                }

                ConfigurationFile configFile = new ConfigurationFile
                {
                    Type = ConfigurationFileType.AbletonRemoteScriptsFile,
                    Status = ConfigurationFileStatus.Pending,
                    Path = Path.Combine(abletonMidiScriptsFolderPath, "Garrotia", "__init__.py"),
                    Version = versionString
                };

                _nodeDatabaseService.CreateConfigurationFile(configFile);
            }
            else
            {
                // Only the first record is examined; any further records of this type are left
                // untouched.
                ConfigurationFile? configFile = configFiles.FirstOrDefault();
                if (configFile != null)
                {
                    // Example: if the file is present and its recorded version equals the source
                    // version, the record is left alone. If the source version changed or the file
                    // is gone, Version is rewritten and Status goes back to Pending.
                    bool needsReinstall = false;
                    //If it exist compare version of file, if different - update version and set status to Pending
                    if (File.Exists(configFile.Path))
                    {
                        if (configFile.Version != versionString)
                        {
                            needsReinstall = true;
                        }
                    }
                    else
                    {
                        needsReinstall = true;
                    }

                    if (needsReinstall)
                    {
                        configFile.Version = versionString;
                        configFile.Status = ConfigurationFileStatus.Pending;

                        _nodeDatabaseService.UpdateConfigurationFile(configFile);
                    }
                }
            }
        }

        /// <summary>
        /// Hands an error to the current ErrorMessageHandler subscribers at once, or queues it when
        /// there are none. Queued errors are not replayed when a subscriber attaches later; they
        /// are returned only by GetWaitingErrorMessages.
        /// </summary>
        private void HandleErrorMessage(string errorMessageTitle, string errorMessage)
        {
            if (ErrorMessageHandler != null)
            {
                ErrorMessageHandler.Invoke(this, (errorMessageTitle, errorMessage));
            }
            else
            {
                waitingErrorMessages.Add((errorMessageTitle, errorMessage));
            }
        }

        /// <summary>
        /// Returns a copy of the queued errors and empties the queue, so each queued error is
        /// handed out once. A second call with no new errors returns an empty list.
        /// </summary>
        public List<(string errorHeader, string errorMessage)> GetWaitingErrorMessages()
        {
            var errors = new List<(string title, string message)>(waitingErrorMessages);
            waitingErrorMessages.Clear();
            return errors;
        }

        /// <summary>
        /// Maps one parsed OSC message to a FeedbackMessage. Every message, Disconnect included,
        /// first raises ActivityFromDaw and marks the link connected; the Disconnect case then sets
        /// it back to false. parsedObject is cast to the payload type for its address, so a
        /// mismatched payload throws InvalidCastException out of the listen callback.
        /// </summary>
        private FeedbackMessage HandleOscMessage(OSCAddress oscAddress, object parsedObject)
        {
            ActivityFromDaw?.Invoke(this, EventArgs.Empty);
            _isConnected = true;
            _logger.LogDebug($"Received OSC message: {oscAddress}", _loggerPrefix);

            switch (oscAddress)
            {
                case OSCAddress.Device_info:
                    AbletonDeviceInfo deviceInfo = (AbletonDeviceInfo)parsedObject;
                    //Device created
                    string vendorType = "";
                    // Only the format strings VST and AU map to plugin formats, and VST is
                    // reported as VST3. Any other value, null included, is treated as a built-in
                    // Ableton device and gets the Ableton vendor name, while VST and AU devices
                    // get an empty vendor.
                    PluginFormat pluginFormat;
                    if (deviceInfo.format == "VST")
                    {
                        pluginFormat = PluginFormat.VST3;
                    }
                    else if (deviceInfo.format == "AU")
                    {
                        pluginFormat = PluginFormat.AU;
                    }
                    else
                    {
                        pluginFormat = PluginFormat.ABLETON_INTERNAL;
                        vendorType = "Ableton";
                    }
                    // NumParameters is one less than the count Ableton sends, so 12 reported
                    // becomes 11. TrackIndex comes from the last Track_info message, not from this
                    // payload.
                    var deviceInfoObject = new DeviceInfo
                    {
                        Name = deviceInfo.class_name,
                        Version = deviceInfo.version,
                        Vendor = vendorType,
                        NumParameters = deviceInfo.num_parameters - 1,
                        TrackIndex = currentTrackIndex,
                        PluginIndex = deviceInfo.device_id,
                        NumPlugins = deviceInfo.n_devices,
                        Format = pluginFormat
                    };
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.PluginInfo,
                        Data = deviceInfoObject
                    };
                case OSCAddress.Parameter_info:
                    AbletonParameterInfo paramInfo = (AbletonParameterInfo)parsedObject;
                    var parameterInfoObject = new ParameterInfo
                    {
                        Id = paramInfo.id,
                        Name = paramInfo.name,
                        Min = paramInfo.min,
                        Max = paramInfo.max,
                        Value = paramInfo.value,
                        DisplayValue = paramInfo.value_str,
                        Enabled = paramInfo.enabled,
                        Quantized = paramInfo.quantized
                    };
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.ParameterInfo,
                        Data = parameterInfoObject
                    };
                case OSCAddress.Parameter_info_simple:
                    AbletonParameterInfoSimple paramInfoSimple = (AbletonParameterInfoSimple)parsedObject;
                    var parameterInfoSimpleObject = new ParameterInfoSimple
                    {
                        Id = paramInfoSimple.id,
                        Name = paramInfoSimple.name,
                        Value = paramInfoSimple.value,
                        DisplayValue = paramInfoSimple.value_str,
                        Enabled = paramInfoSimple.enabled
                    };
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.ParameterUpdate,
                        Data = parameterInfoSimpleObject
                    };
                // Both completion addresses produce the same PluginInfoDone feedback, so
                // subscribers cannot tell which listing finished.
                case OSCAddress.Device_info_done:
                case OSCAddress.Send_parameters_done:
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.PluginInfoDone
                    };
                case OSCAddress.No_device:
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.NoPluginSelected
                    };
                case OSCAddress.Track_info:
                    AbletonTrackInfo trackInfo = (AbletonTrackInfo)parsedObject;
                    var trackInfoObject = new TrackInfo
                    {
                        Name = trackInfo.name,
                        Index = trackInfo.index,
                        NumberOfTracks = trackInfo.n_tracks,
                        Color = trackInfo.color,
                    };
                    // Kept so that later Device_info messages can be attributed to this track.
                    currentTrackIndex = trackInfo.index;
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.TrackInfo,
                        Data = trackInfoObject
                    };
                case OSCAddress.Disconnect:
                    _isConnected = false;
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.DawDisconnected
                    };
                case OSCAddress.Undo_redo_state:
                    AbletonUndoRedoState undoRedoState = (AbletonUndoRedoState)parsedObject;
                    var undoRedoStateObject = new UndoRedoState
                    {
                        CanUndo = undoRedoState.can_undo,
                        CanRedo = undoRedoState.can_redo
                    };
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.UndoRedoState,
                        Data = undoRedoStateObject
                    };
                case OSCAddress.Preset_info:
                    AbletonPresetInfo presetInfo = (AbletonPresetInfo)parsedObject;
                    var presetInfoObject = new PresetInfo
                    {
                        Index = presetInfo.id,
                        Name = presetInfo.name,
                    };
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.PresetInfo,
                        Data = presetInfoObject
                    };
                // Solo, Invalid and any unlisted address are passed on as Other, with the raw
                // parsed object as data.
                case OSCAddress.Solo:
                case OSCAddress.Invalid:
                default:
                    return new FeedbackMessage
                    {
                        Type = FeedbackType.Other,
                        Data = parsedObject
                    };
            }
        }

        /// <summary>
        /// Sends the connect request first, then registers the per-message callback with the OSC
        /// channel. Each message goes through HandleOscMessage, so connection state and the current
        /// track index are updated even when FeedbackParsed has no subscriber and the feedback is
        /// dropped with an error log.
        /// </summary>
        public async Task InitializeConnectionAsync()
        {
            await SendConnectMessage();
            await _oscCommunication.ListenForMessages(async (address, parsedObject) =>
            {
                var feedbackMessage = HandleOscMessage(address, parsedObject);
                if (FeedbackParsed != null)
                {
                    await FeedbackParsed.Invoke(feedbackMessage);
                }
                else
                {
                    _logger.LogError("No subscribers for feedback", "");
                }
            });
        }

        /// <summary>
        /// Sends Connect with no payload. Because it is public, it can be sent again without
        /// restarting the listen loop.
        /// </summary>
        public async Task SendConnectMessage()
        {
            await _oscCommunication.SendMessage(OSCAddress.Connect, null);
        }

        /// <summary>
        /// Turns a mapping into an Ableton parameter id and sends its current value. When a
        /// unique-id map is given and contains the parameter, the id is the mapped index plus one,
        /// which leaves id 0 for Device On; mapped index 4 is sent as id 5. Otherwise
        /// GetParameterIdOffset corrects the profile index.
        /// </summary>
        public async Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, Dictionary<int, int>? parameterUniqueIdToIndexDict)
        {
            int parameterId;
            // UniqueId is parsed only when a map is present, because of the short-circuit. In that
            // case a non-numeric UniqueId makes int.Parse throw FormatException.
            if (parameterUniqueIdToIndexDict != null && parameterUniqueIdToIndexDict.TryGetValue(int.Parse(parameterMapping.Parameter.UniqueId), out int appcIndex))
            {
                //APPC VST/AU - override parameterId if index mapping exists in parameterUniqueIdToIndexDict 
                 parameterId = appcIndex + 1;
            }
            else
            {
                // Examples: a built-in device has offset 0, so index 3 is sent as id 3. A plugin
                // with no bypass or bank parameter has offset -1, so index 3 is sent as id 4.
                parameterId = parameterMapping.Parameter.Index - GetParameterIdOffset(profile, plugin, parameterMapping.Parameter.Index);
            }

            // Affects logging only. The labels follow the format and whether a map was passed,
            // even when the map lacked this parameter and the offset path was used.
            if (plugin.Format == PluginFormat.ABLETON_INTERNAL)
            {
                _logger.LogDebug($"ABLETON INTERNAL: {parameterMapping.Parameter.Name}, index: {parameterId}, value: {parameterMapping.DeviceValue.CurrentValue}", _loggerPrefix);
            }
            else if (parameterUniqueIdToIndexDict != null)
            {
                _logger.LogDebug($"PLUGIN WITH APPC: {parameterMapping.Parameter.Name}, index: {parameterId}, value: {parameterMapping.DeviceValue.CurrentValue}", _loggerPrefix);
            }
            else
            {
                _logger.LogDebug($"PLUGIN WITHOUT APPC: {parameterMapping.Parameter.Name}, index: {parameterId}, value: {parameterMapping.DeviceValue.CurrentValue}", _loggerPrefix);
            }

            var parameterInfo = new AbletonParameterInfoSimple
            {
                id = parameterId,
                name = parameterMapping.Parameter.Name,
                value = parameterMapping.DeviceValue.CurrentValue
            };
            await _oscCommunication.SendMessage(OSCAddress.Parameter_info_simple, parameterInfo);
        }

        /// <summary>
        /// alternateDawId is the id Ableton itself gave the parameter, so it is sent unchanged.
        /// </summary>
        public async Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, int alternateDawId)
        {
            var parameterInfo = new AbletonParameterInfoSimple
            {
                id = alternateDawId,
                name = parameterMapping.Parameter.Name,
                value = parameterMapping.DeviceValue.CurrentValue
            };
            await _oscCommunication.SendMessage(OSCAddress.Parameter_info_simple, parameterInfo);
        }

        /// <summary>
        /// Tells the remote script the link is closing; the link counts as down until Ableton
        /// sends again.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // The flag is cleared only after the send completes; if SendMessage throws, the flag
            // keeps its previous value.
            await _oscCommunication.SendMessage(OSCAddress.Disconnect, null);
            _isConnected = false;
        }

        public async Task SendGetParametersAsync()
        {
            await _oscCommunication.SendMessage(OSCAddress.Get_parameters, null);
        }

        public async Task SendGetPresetsAsync()
        {
            await _oscCommunication.SendMessage(OSCAddress.Get_presets, null);
        }

        public async Task SendUndoMessageAsync()
        {
            await _oscCommunication.SendMessage(OSCAddress.Undo, null);
        }

        public async Task SendRedoMessageAsync()
        {
            await _oscCommunication.SendMessage(OSCAddress.Redo, null);
        }

        /// <summary>
        /// Always targets id 0 with the name Device On, whatever parameter the mapping holds. The
        /// value is 1 when the mapping's boolean is true and 0 otherwise.
        /// </summary>
        public async Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping)
        {
            bool bypassEffect = bypassParameterMapping.DeviceValue.GetBooleanValue();
            var parameterInfo = new AbletonParameterInfoSimple
            {
                id = 0, //Static value as EnableDevice is the first parameter returned
                name = "Device On",
                value = bypassEffect ? 1 : 0
            };
            await _oscCommunication.SendMessage(OSCAddress.Parameter_info_simple, parameterInfo);
        }

        /// <summary>
        /// Uses the same 1/0 encoding as the overload above, but sends the id Ableton assigned and
        /// the mapping's own parameter name.
        /// </summary>
        public async Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping, int alternateDawId)
        {
            var parameterInfo = new AbletonParameterInfoSimple
            {
                id = alternateDawId,
                name = bypassParameterMapping.Parameter.Name,
                value = bypassParameterMapping.DeviceValue.GetBooleanValue() ? 1 : 0
            };
            await _oscCommunication.SendMessage(OSCAddress.Parameter_info_simple, parameterInfo);
        }

        /// <summary>
        /// steps is sent as is, with no range check here; the same holds for the other navigation
        /// senders.
        /// </summary>
        public async Task NextDevice(int steps)
        {
            await _oscCommunication.SendMessage(OSCAddress.Next_device, steps);
        }

        public async Task PreviousDevice(int steps)
        {
            await _oscCommunication.SendMessage(OSCAddress.Previous_device, steps);
        }

        public DAW GetDawEnum()
        {
            return DAW.ABLETONLIVE;
        }

        /// <summary>
        /// Returns the value subtracted from a profile parameter index to get the Ableton id.
        /// Built-in devices need no offset. For plugins the base is -1, which shifts every index up
        /// by one for Device On at id 0. One is then added for each bypass-like or bank parameter
        /// that precedes the target, because those are matched by name and kept out of the
        /// numbering.
        /// </summary>
        public int GetParameterIdOffset(Profile profile, Plugin plugin, int parameterIndex)
        {
            if (plugin.Format == PluginFormat.ABLETON_INTERNAL)
            {
                return 0;
            }

            int offset = -1;

            //Check for Parameters that are searched for by Ableton by name - Bypass (Device On) parameter is always the first parameter sent (id: 0)
            ICollection<Parameter> parameters = plugin.Parameters;
            List<Parameter> parametersForAdjustment = new List<Parameter>();

            // Name matches ignore case. Only the first parameter named bypass or enabled and the
            // first one named bank are considered, so at most two adjustments apply.
            var bypassParameter = parameters.FirstOrDefault(p => p.Name.ToLower().Equals("bypass") || p.Name.ToLower().Equals("enabled"));
            if (bypassParameter != null)
            {
                parametersForAdjustment.Add(bypassParameter);
            }

            var bankParameter = parameters.FirstOrDefault(p => p.Name.ToLower().Equals("bank"));
            if (bankParameter != null)
            {
                parametersForAdjustment.Add(bankParameter);
            }

            var parameterOffset = 0;
            // Sorting by index matters because the comparison below grows with the offset: each
            // later parameter is checked against the target index plus the parameters already
            // counted.
            if(parametersForAdjustment.Count > 1)
            {
                // Sort the list by index
                parametersForAdjustment.Sort((p1, p2) => p1.Index.CompareTo(p2.Index));
            }
            // Example: bypass at index 0, bank at 5, target index 7. Bypass gives 0 < 7, offset 1;
            // bank gives 5 < 8, offset 2. The result is -1 + 2 = 1, so id 6 is sent. For target
            // index 0 nothing counts, the result is -1, and id 1 is sent.
            foreach(var param in parametersForAdjustment)
            {
                if (param != null && param.Index < (parameterIndex + parameterOffset))
                {
                    parameterOffset++;
                }
            }
            return offset + parameterOffset;
        }

        /// <summary>
        /// A parameter named exactly Device On becomes a toggle with DeviceIndex -1; all other
        /// parameters are left unchanged. The name comparison is case-sensitive, unlike the bypass
        /// search in GetParameterIdOffset.
        /// </summary>
        public void OverrideParameterControlType(IParameterMapping parameterMapping)
        {
            if (parameterMapping.Parameter.Name == "Device On")
            {
                parameterMapping.DeviceIndex = -1;
                parameterMapping.ControlType = ControlType.Toggle;
            }
        }

        /// <summary>
        /// True only for the exact name Device On; the parameter itself is not modified.
        /// </summary>
        public bool HandleSpecialParameter(NODE.Core.Models.ParameterInfo parameterInfo)
        {
            return parameterInfo.Name == "Device On";
        }

        public async Task NextTrack(int steps)
        {
            await _oscCommunication.SendMessage(OSCAddress.Next_track, steps);
        }

        public async Task PreviousTrack(int steps)
        {
            await _oscCommunication.SendMessage(OSCAddress.Previous_track, steps);
        }

        /// <summary>
        /// index is forwarded unchanged; it is not checked against any preset list here.
        /// </summary>
        public async Task SetPresetIndex(int index)
        {
            await _oscCommunication.SendMessage(OSCAddress.Set_preset, index);
        }

        /// <summary>
        /// Reflects incoming traffic and disconnects as recorded in _isConnected, not a live check
        /// of the OSC channel.
        /// </summary>
        public bool IsConnected()
        {
            return _isConnected;
        }

        public Task SendPageMap(PageMap pageMap)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks up the configuration record for the plugin and, without one, returns no map and
        /// false. Otherwise the record's path and the plugin version go to the assistance service,
        /// and its result is returned as is. A non-null map is what the first
        /// SendParameterChangeAsync overload expects as parameterUniqueIdToIndexDict.
        /// </summary>
        public async Task<(Dictionary<int, int>?, bool)> GetParameterUniqueIdToIndexDictionary(int pluginId, string pluginVersion)
        {
            ConfigurationFile? configurationFile = await _nodeDatabaseService.GetConfigurationFileByPluginId(pluginId);
            if (configurationFile == null)
            {
                return (null, false);
            }

            return _abletonAssistanceService.GetParameterUniqueIdAndIndexDictFromAPPCFile(configurationFile.Path, pluginVersion);
        }
    }
}
