/*
 * Fills the plugin details panel from a Plugin model and controls whether the panel is open.
 * LoadPlugin turns the model into display strings, two brushes and a banner bitmap. SetVisible
 * opens or hides the panel quietly, while CloseCommand hides it and raises CloseViewEvent for
 * whoever owns the panel.
 */
using System;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NODE.Core.Models;

namespace NODE.Desktop.ViewModels;

/// <summary>
/// The details panel of the Plugins tab for one plugin.
/// </summary>
public partial class PluginDetailsViewModel : ViewModelBase
{
    [ObservableProperty] private bool isOpen = false;
    [ObservableProperty] private Bitmap? banner;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private IBrush primaryColor = Brushes.Transparent;
    [ObservableProperty] private IBrush secondaryColor = Brushes.Transparent;
    [ObservableProperty] private string description = "";
    [ObservableProperty] private string authorText = "";
    [ObservableProperty] private string versionText = "";
    [ObservableProperty] private string categoryText = "";
    [ObservableProperty] private string requirementsText = "";
    [ObservableProperty] private bool hasRequirements = false;

    public IRelayCommand CloseCommand { get; }

    public event EventHandler? CloseViewEvent;

    public PluginDetailsViewModel()
    {
        CloseCommand = new RelayCommand(Close);
    }

    public void LoadPlugin(Plugin plugin)
    {
        Name = plugin.Name;
        Description = $"{plugin.Format} {plugin.Type}";
        AuthorText = $"Vendor: {plugin.Vendor}";
        VersionText = $"Version: {plugin.Version}";
        // Same display as the plugin cards: the cloud category first, else the scanned one.
        var category = plugin.TallavikCategory ?? string.Join(" | ", plugin.Category.Split("|"));
        // Split and Join put spaces around each separator, so a scanned "Fx|Delay" shows as
        // "Category: Fx | Delay".
        CategoryText = $"Category: {category}";
        // A plugin whose scan failed says why.
        HasRequirements = plugin.ScanningFailed;
        // Without a failed scan the text is empty, and HasRequirements hides it.
        RequirementsText = plugin.ScanningFailed ? $"Scanning failed: {plugin.ScanningErrorMessage}" : "";
        PrimaryColor = ToBrush(plugin.PrimaryColor);
        SecondaryColor = ToBrush(plugin.SecondaryColor);

        var imageData = plugin.Image?.ImageData;
        // An absent or zero-length image clears Banner, so the previous plugin's banner is not
        // left showing.
        if (imageData != null && imageData.Length > 0)
        {
            using var stream = new MemoryStream(imageData);
            Banner = new Bitmap(stream);
        }
        else
        {
            Banner = null;
        }
    }

    public void SetVisible(bool visible)
    {
        // Unlike Close, this raises no event.
        IsOpen = visible;
    }

    private void Close()
    {
        IsOpen = false;
        CloseViewEvent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Colours are stored as 0xRRGGBB.
    /// </summary>
    private static IBrush ToBrush(uint color)
    {
        // Each byte is shifted down and masked: 0x12AB34 gives red 0x12, green 0xAB and blue 0x34.
        // Bits above the low 24 are dropped, and FromRgb makes the colour fully opaque.
        return new SolidColorBrush(Color.FromRgb((byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)(color & 0xFF)));
    }
}
