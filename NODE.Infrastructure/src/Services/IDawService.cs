using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;

namespace NODE.Infrastructure.Services;

/// <summary>
/// One DAW link (Ableton over OSC, Cubase over MIDI SysEx): turns the DAW's messages into
/// FeedbackMessage values and sends parameter changes and commands back.
/// </summary>
public interface IDawService
{
    event Func<FeedbackMessage, Task>? FeedbackParsed;
    event EventHandler<(string errorHeader, string errorMessage)>? ErrorMessageHandler;
    event EventHandler? ActivityFromDaw;

    /// <summary>
    /// Sends the connect message and then listens for as long as the link lives.
    /// </summary>
    Task InitializeConnectionAsync();
    Task SendConnectMessage();
    Task DisconnectAsync();
    bool IsConnected();

    Task SendParameterChangeAsync(Profile profile, Plugin plugin, IParameterMapping parameterMapping, Dictionary<int, int>? parameterUniqueIdToIndexDict);
    /// <summary>
    /// Sends the change to the parameter the DAW knows by alternateDawId.
    /// </summary>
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
    Task SetPresetIndex(int index);
    Task SendPageMap(PageMap pageMap);

    DAW GetDawEnum();
    int GetParameterIdOffset(Profile profile, Plugin plugin, int parameterIndex);
    void OverrideParameterControlType(IParameterMapping parameterMapping);
    bool HandleSpecialParameter(ParameterInfo parameterInfo);
    /// <summary>
    /// Errors raised before anyone listened to ErrorMessageHandler.
    /// </summary>
    List<(string errorHeader, string errorMessage)> GetWaitingErrorMessages();
    Task<(Dictionary<int, int>? dictionary, bool didSucceed)> GetParameterUniqueIdToIndexDictionary(int pluginId, string pluginVersion);
}
