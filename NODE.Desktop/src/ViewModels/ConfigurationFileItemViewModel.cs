/*
 * Wraps one configuration file name with an observable selection flag, so each file in a list can
 * bind its own checkbox.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NODE.Desktop.ViewModels;

public partial class ConfigurationFileItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string? fileName;

    [ObservableProperty]
    private bool isSelected;

    public ConfigurationFileItemViewModel(string fileName)
    {
        FileName = fileName;
    }
}
