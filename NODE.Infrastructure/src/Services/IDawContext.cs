/*
 * Declares the facade over the active DAW link. It takes an IDawService through SetDawService, and
 * its events have the same types as IDawService's. It keeps the current track, the plugin count,
 * the preset list and the preset index next to the send and navigation calls.
 */
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;

namespace NODE.Infrastructure.Services;

/// <summary>
/// The active DAW link, with the current track and preset state.
/// </summary>
public interface IDawContext
{
    event Func<FeedbackMessage, Task>? FeedbackParsed;
    event EventHandler? ActivityFromDaw;
    event EventHandler<(string errorHeader, string errorMessage)>? ErrorMessageHandler;

    void SetDawService(IDawService dawService);
    DAW GetCurrentDaw();
    void SendDawConnectMessage();
    bool DawIsConnected();
    Task DisconnectAsync();
    void HandleActivityFromDaw();

    TrackInfo GetCurrentTrackInfo();
    void SetCurrentTrackInfo(TrackInfo trackInfo);
    void SetNumberOfPlugins(int numberOfPlugins);
    /// <summary>
    /// SetCurrentPresetInfoList, AddToCurrentPresetInfoList and ClearCurrentPresetInfoList change
    /// this list, and ChangePreset clamps its index to it.
    /// </summary>
    List<PresetInfo> GetCurrentPresetInfoList();
    void SetCurrentPresetInfoList(List<PresetInfo> presetInfoList);
    void AddToCurrentPresetInfoList(PresetInfo presetInfo);
    void ClearCurrentPresetInfoList();
    int GetCurrentPresetIndex();
    void SetCurrentPresetIndex(int index);
    /// <summary>
    /// Selects the preset at this index, clamped to the loaded preset list.
    /// </summary>
    Task ChangePreset(int presetIndex);

    /// <summary>
    /// The dictionary returned by GetParameterUniqueIdToIndexDictionary has the type this overload
    /// takes, so that result can be passed straight in; the next overload takes one DAW id instead.
    /// </summary>
    Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, Dictionary<int, int> parameterUniqueIdToIndexDict);
    Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, int alternateDawId);
    Task SendGetParametersAsync();
    Task SendGetPresetsAsync();
    Task SendUndoMessageAsync();
    Task SendRedoMessageAsync();
    Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping);
    Task SendBypassMessageAsync(IParameterMapping bypassParameterMapping, int alternateDawId);
    Task NextDevice(int steps);
    Task PreviousDevice(int steps);
    Task NextTrack(int steps);
    Task PreviousTrack(int steps);
    Task SendPageMap(PageMap pageMap);

    int GetParameterIdOffset(Profile profile, Plugin plugin, int parameterIndex);
    void OverrideParameterControlType(IParameterMapping parameterMapping);
    bool HandleSpecialParameter(ParameterInfo parameterInfo);
    /// <summary>
    /// IDawService's version takes a plugin id and version, while this one takes the whole Plugin;
    /// the dictionary is nullable and comes back with a success flag.
    /// </summary>
    Task<(Dictionary<int, int>? dictionary, bool didSucceed)> GetParameterUniqueIdToIndexDictionary(Plugin plugin);
}
