namespace NODE.Core.Enums;

/// <summary>
/// The order of the kinds of feedback passed from the DAW link to the device matters.
/// </summary>
public enum FeedbackType
{
    ParameterInfo, //Transports parameter info (combination of ParameterProcessValueUpdate, ParameterDisplayValueUpdate, ParameterName)
    ParameterTitle, //Transports the title of the parameter page
    ParameterUpdate, //Transports updated parameter info (combination of ParameterProcessValueUpdate and ParameterDisplayValueUpdate)
    /// <summary>
    /// Display and process value updates refer to a parameter already sent with ParameterInfo, so
    /// that must arrive first.
    /// </summary>
    ParameterDisplayValueUpdate, //Transports updated parameter display value (FeedbackType.ParameterInfo first needs to be transported)
    ParameterProcessValueUpdate, //Transports only updated process value (FeedbackType.ParameterInfo first needs to be transported)
    /// <summary>
    /// PluginInfo and PluginInfoDone bracket one plugin-info exchange.
    /// </summary>
    PluginInfo, //Transports number of knobs parameters have been obtained from the DAW
    PluginInfoDone, //Transports when the PluginInfo request is done
    NoPluginSelected, //Transports if no parameters are currently available
    TrackInfo, //Transports the track information (name, number and color)
    /// <summary>
    /// Sent when the DAW connection drops, with no payload described.
    /// </summary>
    DawDisconnected,
    UndoRedoState, //Transports the undo and redo state information
    PresetInfo, //Transports the preset information (name, and from which preset to which)
    Other, //Transports other information like plugin name, etc.
}
