using System;

namespace NODE.Desktop.ViewModels;

/// <summary>
/// One row of up to three plugin cards on the Plugins tab; the last row may leave Second and
/// Third null.
/// </summary>
public class PluginRowViewModel : ViewModelBase
{
    public PluginViewModel? First { get; }
    public PluginViewModel? Second { get; }
    public PluginViewModel? Third { get; }

    public bool HasFirst => First != null;
    public bool HasSecond => Second != null;
    public bool HasThird => Third != null;

    /// <summary>
    /// The card clicked last; the Plugins tab reads it and clears it again.
    /// </summary>
    public PluginViewModel? SelectedPlugin { get; set; }

    public event EventHandler? PluginSelected;

    public PluginRowViewModel(PluginViewModel? first, PluginViewModel? second, PluginViewModel? third)
    {
        First = first;
        Second = second;
        Third = third;
    }

    public void SelectPlugin(PluginViewModel plugin)
    {
        SelectedPlugin = plugin;
        PluginSelected?.Invoke(this, EventArgs.Empty);
    }
}
