/*
 * Bridges a MIDI SysEx channel to the DAW service interface. Outgoing commands each send one SysEx
 * address, some with a payload such as a step count, an index or a parameter object. Incoming
 * messages reach the listener registered in InitializeConnectionAsync, are turned into
 * FeedbackMessage objects by HandleMidiMessage and are passed on through FeedbackParsed. The
 * constructor copies the remote script and queues any setup errors for GetWaitingErrorMessages.
 * The connected flag is raised by incoming traffic and lowered only by DisconnectAsync.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.Cubase;
using NODE.Infrastructure.DAWCommunication.Protocols;
using System.Text.Json;

namespace NODE.Infrastructure.Services
{
    public class CubaseService : IDawService
    {
      
        /// <summary>
        /// Single channel for both directions: every send goes through it, and
        /// InitializeConnectionAsync registers the only listener on it.
        /// </summary>
        private readonly ICommunication<MidiSysexAddress> _midiCommunication;

        public event Func<FeedbackMessage, Task>? FeedbackParsed;

        public event EventHandler<(string errorHeader, string errorMessage)>? ErrorMessageHandler;

        public event EventHandler? ActivityFromDaw;

        /// <summary>
        /// Becomes true on any incoming message in HandleMidiMessage, not when the connect message
        /// is sent, and goes back to false only in DisconnectAsync.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// Filled only in the constructor and emptied by GetWaitingErrorMessages;
        /// DawContext.SetDawService drains it when this service is selected.
        /// </summary>
        private List<(string errorHeader, string errorMessage)> waitingErrorMessages = new();

        public CubaseService(ICommunication<MidiSysexAddress> midiCommunication)
        {
            // Copying the remote script runs before any subscriber can attach, so both error
            // reports here are queued and returned from GetWaitingErrorMessages.
            try
            {
                // Any exception from either folder copy ends up here as one generic entry, and the
                // exception text itself is not kept.
                SetupRemoteScript();
            } catch (Exception)
            {
                waitingErrorMessages.Add(("MIDI Remote Script Error", "Failed to copy MIDI remote script"));
            }

            _midiCommunication = midiCommunication;

            // The channel reports its setup failure through these properties rather than by
            // throwing, so construction still succeeds and the channel's own error text is queued.
            if (_midiCommunication.InitializationFailed)
            {
                waitingErrorMessages.Add(("MIDI Initialization Failed", _midiCommunication.InitializationError));
            }
        }

        // Handle all parsing of midi messages here
        private FeedbackMessage? HandleMidiMessage(MidiSysexAddress midiSysexAddress, object parsedObject)
        {
            // Raised for every incoming message, whatever its address, before the address is
            // mapped.
            ActivityFromDaw?.Invoke(this, EventArgs.Empty);
            _isConnected = true;

            // Each case casts parsedObject to the type expected for its address, so an object of
            // another type throws InvalidCastException here.
            switch (midiSysexAddress)
            {
                case MidiSysexAddress.DeviceInfo:
                    var cubaseDeviceInfo = (CubaseDeviceInfo)parsedObject;

                    // The plugin format is fixed to VST3 for every device reported on this
                    // address, and the plugin count is the number of devices on the current track.
                    DeviceInfo deviceInfo = new()
                    {
                        Name = cubaseDeviceInfo.Name,
                        Version = cubaseDeviceInfo.Version,
                        Vendor = cubaseDeviceInfo.Vendor,
                        Format = PluginFormat.VST3,
                        PluginIndex = cubaseDeviceInfo.Index,
                        NumPlugins = cubaseDeviceInfo.NumberOfDevicesOnCurrentTrack,
                    };

                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.PluginInfo,
                        Data = deviceInfo
                    };

                case MidiSysexAddress.ParameterInfo:
                    var parameterInfo = (CubaseParameterInfo)parsedObject;
                    // This address carries both the process and the display value, so the full
                    // parameter record is built, and Enabled is always set to true.
                    ParameterInfoSimple parameterInfoSimple = new ParameterInfoSimple()
                    {
                        Id = parameterInfo.Index,
                        Name = parameterInfo.ParameterName,
                        Value = parameterInfo.ParameterProcessValue,
                        DisplayValue = parameterInfo.ParameterDisplayValue,
                        Enabled = true,
                    };

                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.ParameterUpdate,
                        Data = parameterInfoSimple,
                    };
                case MidiSysexAddress.ParameterProcessValue:
                    var ppcParameterInfo = (CubaseParameterInfo)parsedObject;
                    // Only the process value is copied here, so DisplayValue keeps the
                    // ParameterInfo default.
                    ParameterInfo ppcProcessValue = new ParameterInfo()
                    {
                        Id = ppcParameterInfo.Index,
                        Name = ppcParameterInfo.ParameterName,
                        Value = ppcParameterInfo.ParameterProcessValue,
                    };

                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.ParameterProcessValueUpdate,
                        Data = ppcProcessValue,
                    };
                case MidiSysexAddress.ParameterDisplayValue:
                    var pdcParameterInfo = (CubaseParameterInfo)parsedObject;
                    // Mirror of the process-value case: only the display value is copied, and
                    // Value keeps its default.
                    ParameterInfo pdcDisplayValue = new ParameterInfo()
                    {
                        Id = pdcParameterInfo.Index,
                        Name = pdcParameterInfo.ParameterName,
                        DisplayValue = pdcParameterInfo.ParameterDisplayValue,
                    };

                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.ParameterDisplayValueUpdate,
                        Data = pdcDisplayValue,
                    };
                // Completion and no-selection markers carry no Data payload, only their feedback
                // type.
                case MidiSysexAddress.DevicInfoDone:
                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.PluginInfoDone,
                    };

                case MidiSysexAddress.NoDeviceSelected:
                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.NoPluginSelected,
                    };

                case MidiSysexAddress.TrackInfo:
                    var cubaseTrackInfo = (CubaseTrackInfo)parsedObject;
                    TrackInfo trackInfo = new TrackInfo()
                    {
                        Name = cubaseTrackInfo.Name,
                        Index = cubaseTrackInfo.Index,
                        NumberOfTracks = cubaseTrackInfo.NumberOfTracks,
                        NumberOfPlugins = cubaseTrackInfo.NumberOfPluginsOnTrack,
                    };

                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.TrackInfo,
                        Data = trackInfo
                    };
                // Addresses without a case still produce a message, with the parsed object
                // forwarded untouched as FeedbackType.Other, so this method never returns null.
                default:
                    return new FeedbackMessage()
                    {
                        Type = FeedbackType.Other,
                        Data = parsedObject
                    };
            }
        }

        /// <summary>
        /// Sends the connect request, then awaits the channel's listen loop; how long that await
        /// lasts depends on ListenForMessages, and DawContext calls this method without awaiting
        /// it.
        /// </summary>
        public async Task InitializeConnectionAsync()
        {
            await SendConnectMessage();

            await _midiCommunication.ListenForMessages(async (address, parsedObject) =>
            {
                var feedbackMessage = HandleMidiMessage(address, parsedObject);
                // FeedbackParsed is invoked without a null check, so a subscriber must already be
                // attached when the first message arrives; DawContext attaches one before calling
                // InitializeConnectionAsync. With several subscribers, only the task of the last
                // one is awaited.
                await FeedbackParsed.Invoke(feedbackMessage);
            });
        }

        public async Task SendConnectMessage()
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.Connect);
        }

        /// <summary>
        /// The dictionary-based overload sends nothing; parameter changes reach the channel only
        /// through the alternateDawId overload below.
        /// </summary>
        public Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, Dictionary<int, int> parameterUniqueIdToIndexDict)
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// alternateDawId is used directly as the SysEx parameter index, and the mapping's current
        /// device value is used as the new value.
        /// </summary>
        public async Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, int alternateDawId)
        {
            //Send message to Cubase
            var parameterInfo = new CubaseParameterInfoSimple
            {
                Index = alternateDawId,
                Value = parameterMapping.DeviceValue.CurrentValue
            };

            await _midiCommunication.SendMessage(MidiSysexAddress.ParameterInfo, parameterInfo);
        }

        public async Task SendPageMap(PageMap page)
        {
            var cubasePageMap = new CubasePageMap()
            {
                pageMap = page
            };

            // The page map is wrapped in a CubasePageMap payload rather than sent as it is.
            await _midiCommunication.SendMessage(MidiSysexAddress.PageMap, cubasePageMap);
        }

        /// <summary>
        /// Incoming feedback is not acted on here, because HandleMidiMessage does all parsing.
        /// </summary>
        public Task HandleFeedbackAsync(FeedbackMessage feedback)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only lowers the flag and sends nothing, so the next incoming message sets it back to
        /// true.
        /// </summary>
        public Task DisconnectAsync()
        {
            _isConnected = false;
            return Task.CompletedTask;
        }


        public async Task SendUndoMessageAsync()
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.Undo);
        }

        public async Task SendRedoMessageAsync()
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.Redo);
        }

        /// <summary>
        /// Like the dictionary overload above, this overload without an index sends nothing.
        /// </summary>
        public Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Bypass travels as an ordinary parameter change on the ParameterInfo address, indexed by
        /// alternateDawId.
        /// </summary>
        public async Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping, int alternateDawId)
        {
            var bypassParameterInfo = new CubaseParameterInfoSimple
            {
                Index = alternateDawId,
                Value = bypassParameterMapping.DeviceValue.CurrentValue
            };

            await _midiCommunication.SendMessage(MidiSysexAddress.ParameterInfo, bypassParameterInfo);
        }

        public async Task NextDevice(int steps)
        {
            // The step count is sent as the payload; track navigation below follows the same
            // pattern.
            await _midiCommunication.SendMessage(MidiSysexAddress.NextDevice, steps);
        }

        public async Task PreviousDevice(int steps)
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.PreviousDevice, steps);
        }

        public DAW GetDawEnum()
        {
            return DAW.CUBASE;
        }

        /// <summary>
        /// Counts how many of the parameters named bypass or bank, compared case-insensitively, sit
        /// at index 0 or 1, giving a result from 0 to 2. For example, bypass at index 0 and bank at
        /// index 1 give 2, while bypass at 0 and bank at 5 give 1. Only the first parameter with
        /// each name is checked.
        /// </summary>
        public int GetParameterIdOffset(Profile profile, Plugin plugin, int parameterId)
        {
            int offset = 0;
            var parameters = plugin.Parameters;

            var bypass = parameters.FirstOrDefault(p => p.Name.ToLower().Equals("bypass"));
            var bank = parameters.FirstOrDefault(p => p.Name.ToLower().Equals("bank"));

            if (bypass != null && bypass.Index < 2)
            {
                offset++;
            }
            if (bank != null && bank.Index < 2)
            {
                offset++;
            }

            return offset;
        }

        public void OverrideParameterControlType(IParameterMapping parameterMapping)
        {
            // Names are compared case-sensitively here, whereas GetParameterIdOffset and
            // HandleSpecialParameter lower-case them first; any other name leaves ControlType
            // unchanged.
            if (parameterMapping.Parameter.Name == "Bypass")
            {
                parameterMapping.ControlType = ControlType.Bypass;
            }
            else if (parameterMapping.Parameter.Name == "Bank")
            {
                parameterMapping.ControlType = ControlType.PresetBank;
            }
        }

        public bool HandleSpecialParameter(ParameterInfo parameterInfo)
        {
            // True marks bypass and bank, in any letter case, as special parameters.
            if (parameterInfo.Name.ToLower() == "bypass" || parameterInfo.Name.ToLower() == "bank")
            {
                return true;
            }
            return false;
        }

        public async Task NextTrack(int steps)
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.NextTrack, steps);
        }

        public async Task PreviousTrack(int steps)
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.PreviousTrack, steps);
        }

        public async Task SendGetParametersAsync()
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.GetParameters);
        }

        public async Task SendGetPresetsAsync()
        {
            await _midiCommunication.SendMessage(MidiSysexAddress.GetPresets);
        }

        public async Task SetPresetIndex(int index)
        {
            // The index is sent unchecked, because DawContext.ChangePreset clamps it to the loaded
            // preset list first.
            await _midiCommunication.SendMessage(MidiSysexAddress.SetPresetIndex, index); 
        }

        public bool IsConnected()
        {
            // Reflects whether messages have arrived since the last DisconnectAsync, not the
            // result of a handshake.
            return _isConnected;
        }

        public List<(string errorHeader, string errorMessage)> GetWaitingErrorMessages()
        {
            // A copy is returned and the queue cleared, as AbletonService does.
            var errors = new List<(string errorHeader, string errorMessage)>(waitingErrorMessages);
            waitingErrorMessages.Clear();
            return errors;
        }

        public void SetupRemoteScript()
        {
            // Each folder lookup is tried on its own and skipped when it yields null or empty. An
            // exception from the first copy stops the second, and the constructor catches it.
            var localFolderPath = CubaseAssistanceService.FindCubaseMidiRemoteScriptsFolder();

            if (!string.IsNullOrEmpty(localFolderPath))
            {
                CubaseAssistanceService.CopyMidiRemoteScript(localFolderPath);
            }

            localFolderPath = CubaseAssistanceService.FindNuendoMidiRemoteScriptsFolder();

            if (!string.IsNullOrEmpty(localFolderPath))
            {
                CubaseAssistanceService.CopyMidiRemoteScript(localFolderPath);
            }
        }

#pragma warning disable CS1998
        public async Task<(Dictionary<int, int>? dictionary, bool didSucceed)> GetParameterUniqueIdToIndexDictionary(int pluginId, string pluginVersion)
        {
            // No mapping is provided, so callers get a null dictionary and false.
            return (null, false);
        }
#pragma warning restore CS1998
    }
}
