using CommunityToolkit.Mvvm.ComponentModel;

namespace NODE.Desktop.ViewModels;

/// <summary>
/// A page of the main window's tab strip; Title is the tab's header.
/// </summary>
public partial class TabViewModelBase : ViewModelBase
{
    [ObservableProperty]
    private string title = "";
}
