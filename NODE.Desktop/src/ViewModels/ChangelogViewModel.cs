/*
 * Holds changelog HTML, fetched once from ChangelogGeneratorService when the view model is built,
 * along with a ShowWindow flag. Show sets the flag, and CloseWindowCommand clears it and then
 * raises CloseWindowEvent with false.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using NODE.Services;

namespace NODE.Desktop.ViewModels;

public partial class ChangelogViewModel : ViewModelBase
{
    [ObservableProperty]
    private string? changelogHtml;

    public event EventHandler<bool>? CloseWindowEvent;
    public IRelayCommand CloseWindowCommand { get; }
    
    [ObservableProperty] 
    private bool showWindow = false;
    
    public ChangelogViewModel()
    {
        CloseWindowCommand = new RelayCommand(CloseWindow);
        ChangelogHtml = ChangelogGeneratorService.GetChangelog();
    }

    public void Show(bool show)
    {
        ShowWindow = show;
    }

    private void CloseWindow()
    {
        ShowWindow = false;
        CloseWindowEvent.Invoke(this, false);
    }

}
