/*
 * Keeps one active DAW service and forwards each command to it, returning early or with a default
 * value while none is set. It also holds shared session state: the current track info, the loaded
 * preset list and the selected preset index. Its FeedbackParsed event stores a subscriber that
 * SetDawService moves from the old service to the new one. Alongside that subscriber, forwarders
 * re-raise the service's activity and error events as this context's own. Selecting a service also
 * drains the errors it queued and starts its connection without waiting for it.
 */
using Microsoft.Extensions.Logging;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;

namespace NODE.Infrastructure.Services
{
    public class DawContext : IDawContext
    {
        /// <summary>
        /// Passed with every log call made by this class.
        /// </summary>
        private readonly string _loggerPrefix = "DAWSERVICE";

        private readonly ILoggerService _logger;
        private IDawService? _dawService;

        private TrackInfo currentTrackInfo;
        /// <summary>
        /// The getter and setter hand over the same list instance without copying, so changes made
        /// through either are what ChangePreset clamps against.
        /// </summary>
        private List<PresetInfo> currentPresetInfoList;
        /// <summary>
        /// Starts at 0. ChangePreset clamps before storing, whereas SetCurrentPresetIndex stores
        /// any value.
        /// </summary>
        private int currentPresetIndex;

        /// <summary>
        /// Holds the handler most recently passed to the FeedbackParsed add accessor, and that one
        /// handler is what SetDawService moves to each new service.
        /// </summary>
        private Func<FeedbackMessage, Task>? feedbackParsedSubscriber;

        public event EventHandler? ActivityFromDaw;
        public event EventHandler<(string errorHeader, string errorMessage)>? ErrorMessageHandler;

        /// <summary>
        /// No service is set yet, so every forwarding method returns early until SetDawService
        /// runs.
        /// </summary>
        public DawContext(ILoggerService loggerService)
        {
            currentTrackInfo = new TrackInfo();
            currentPresetInfoList = new List<PresetInfo>();
            _logger = loggerService;
        }
        
        public TrackInfo GetCurrentTrackInfo() 
        { 
            return currentTrackInfo; 
        }

        public void SetCurrentTrackInfo(TrackInfo trackInfo)
        {
            currentTrackInfo = trackInfo;
        }

        public void SetNumberOfPlugins(int numberOfPlugins)
        {
            currentTrackInfo.NumberOfPlugins = numberOfPlugins;
        }

        public List<PresetInfo> GetCurrentPresetInfoList()
        { 
            return currentPresetInfoList; 
        }

        public void SetCurrentPresetInfoList(List<PresetInfo> presetInfoList)
        { 
            currentPresetInfoList = presetInfoList;
        }

        public void AddToCurrentPresetInfoList(PresetInfo presetInfo)
        {
            currentPresetInfoList.Add(presetInfo);
        }

        public void ClearCurrentPresetInfoList()
        {
            currentPresetInfoList.Clear();
        }

        public int GetCurrentPresetIndex() 
        { 
            return currentPresetIndex; 
        }

        public void SetCurrentPresetIndex(int index)
        {
            currentPresetIndex = index;
        }

        public void SetDawService(IDawService dawService)
        {
            // A null service is logged and ignored, leaving the current service and its
            // subscriptions in place.
            if (dawService == null)
            {
                _logger.LogWarning("Invalid DAW Service selected", _loggerPrefix);
                return;
            }

            _logger.Log($"Setting DAW Service - {dawService.GetDawEnum()}", _loggerPrefix);

            // Remove previous event subscription
            if (_dawService != null)
            {
                // Detaching from the old service first stops it from still raising feedback,
                // activity or errors into this context after the switch.
                _dawService.FeedbackParsed -= feedbackParsedSubscriber; 
                _dawService.ActivityFromDaw -= ForwardActivityFromDaw;
                _dawService.ErrorMessageHandler -= ForwardErrorMessage;
            }

            _dawService = dawService;
            _dawService.ActivityFromDaw += ForwardActivityFromDaw;
            _dawService.ErrorMessageHandler += ForwardErrorMessage;

            // The service clears its queue when it is read, so these errors are dropped if no
            // ErrorMessageHandler subscriber is attached yet.
            var errors = _dawService.GetWaitingErrorMessages();

            foreach (var error in errors) 
            {
                // Entries with a null header or a null message are skipped.
                if (error.errorHeader != null && error.errorMessage != null)
                {
                    ErrorMessageHandler?.Invoke(this, (error.errorHeader, error.errorMessage));
                }
            }

            // Subscribe the stored subscriber to the new service
            _dawService.FeedbackParsed += feedbackParsedSubscriber;
            // The stored subscriber is attached before this call, so messages arriving right after
            // connecting are delivered. The task is not awaited, so SetDawService returns without
            // waiting for connecting or listening, and any exception stays in the discarded task.
            _dawService.InitializeConnectionAsync();
        }

        public async Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, Dictionary<int, int> parameterUniqueIdToIndexDict)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendParameterChangeAsync(profile, plugin, parameterMapping, parameterUniqueIdToIndexDict);
        }

        public async Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, int alternateDawId)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendParameterChangeAsync(profile, plugin, parameterMapping, alternateDawId);
        }

        public async Task SendGetParametersAsync()
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendGetParametersAsync();
        }

        public async Task SendGetPresetsAsync()
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendGetPresetsAsync();
        }

        public async Task DisconnectAsync()
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.DisconnectAsync();
        }

        public async Task SendUndoMessageAsync()
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendUndoMessageAsync();
        }

        public async Task SendRedoMessageAsync()
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendRedoMessageAsync();
        }

        public async Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendBypassMessageAsync(bypassParameterMapping);
        }

        public async Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping, int alternateDawId)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.SendBypassMessageAsync(bypassParameterMapping, alternateDawId);
        }

        public async Task NextDevice(int steps)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.NextDevice(steps);
        }

        public async Task PreviousDevice(int steps)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.PreviousDevice(steps);
        }

        public async Task NextTrack(int steps)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.NextTrack(steps);
        }

        public async Task PreviousTrack(int steps)
        {
            if (_dawService == null)
            {
                return;
            }

            await _dawService.PreviousTrack(steps);
        }

        public async Task ChangePreset(int presetIndex)
        {
            if (_dawService == null)
            {
                return;
            }
            // presetIndex is the absolute target preset index, clamped to
            // the loaded list. For example, with 5 presets a request of 9 becomes 4 and -1 becomes
            // 0. With an empty list the index is always 0.
            int clampedPresetIndex = Math.Clamp(presetIndex, 0, Math.Max(0, currentPresetInfoList.Count - 1));

            // The index is stored before sending, so it changes even if the send later fails.
            currentPresetIndex = clampedPresetIndex;

            await _dawService.SetPresetIndex(clampedPresetIndex);
        }

        public async Task SendPageMap(PageMap pageMap)
        {
            if (_dawService == null)
            {
                return;
            }
            await _dawService.SendPageMap(pageMap);
        }

        public DAW GetCurrentDaw()
        {
            if (_dawService == null) 
            {
                // Unknown signals that no service is selected.
                return DAW.Unknown; 
            }
            else return _dawService.GetDawEnum();
        }

        public event Func<FeedbackMessage, Task>? FeedbackParsed
        {
            add
            {
                // Adding also subscribes activity and error forwarding on the current service; each
                // is removed first, so SetDawService's or an earlier add's is not duplicated.
                feedbackParsedSubscriber = value;
                
                if (_dawService != null)
                {
                    _dawService.ActivityFromDaw -= ForwardActivityFromDaw;
                    _dawService.ActivityFromDaw += ForwardActivityFromDaw;
                    _dawService.ErrorMessageHandler -= ForwardErrorMessage;
                    _dawService.ErrorMessageHandler += ForwardErrorMessage;
                    _dawService.FeedbackParsed += value;
                }
            }
            remove
            {
                // Subtracting from the stored delegate clears it when value is the stored handler,
                // and leaves it unchanged for any other handler.
                feedbackParsedSubscriber -= value;
                if (_dawService != null)
                {
                    // Any removal also detaches both forwarders, so activity and errors from the
                    // current service stop reaching this context until the next add or
                    // SetDawService.
                    _dawService.ActivityFromDaw -= ForwardActivityFromDaw;
                    _dawService.ErrorMessageHandler -= ForwardErrorMessage;
                    _dawService.FeedbackParsed -= value;
                }
            }

        }

        private void ForwardActivityFromDaw(object? sender, EventArgs args)
        {
            // Re-raised with the service as sender, not this context.
            ActivityFromDaw?.Invoke(sender, args);
        }

        private void ForwardErrorMessage(object? sender, (string errorHeader, string errorMessage) args)
        {
            ErrorMessageHandler?.Invoke(sender, args);
        }

        public int GetParameterIdOffset(Profile profile, Plugin plugin, int parameterIndex)
        {
            if (_dawService == null)
            {
                // With no service selected, no offset is applied.
                return 0;
            } 
            else return _dawService.GetParameterIdOffset(profile, plugin, parameterIndex);
        }

        public void OverrideParameterControlType(IParameterMapping parameterMapping)
        {
            if (_dawService == null)
            {
                return;
            }
            
            _dawService.OverrideParameterControlType(parameterMapping);
        }

        public bool HandleSpecialParameter(ParameterInfo parameterInfo)
        {
            if (_dawService == null)
            {
                return false;
            }
            else return _dawService.HandleSpecialParameter(parameterInfo);
        }

        public void HandleActivityFromDaw()
        {
            // Raised with this context as sender, without involving the service.
            ActivityFromDaw?.Invoke(this, EventArgs.Empty); 
        }

        /// <summary>
        /// The connect task is not awaited, so this returns before sending completes, and any
        /// failure stays in the dropped task.
        /// </summary>
        public void SendDawConnectMessage()
        {
            if (_dawService == null) 
            {
                return;
            }
            else _dawService.SendConnectMessage();
        }

        public bool DawIsConnected()
        {
            if (_dawService == null)
            {
                return false;
            }
            else return _dawService.IsConnected();
        }

        public async Task<(Dictionary<int, int>? dictionary, bool didSucceed)> GetParameterUniqueIdToIndexDictionary(Plugin plugin)
        {
            // A missing service or plugin yields the same (null, false) as a service without a
            // mapping; otherwise the plugin's Id and Version select the mapping.
            if (_dawService == null || plugin == null)
            {
                return (null, false);
            }
            return await _dawService.GetParameterUniqueIdToIndexDictionary(plugin.Id, plugin.Version);
        }
    }
}
