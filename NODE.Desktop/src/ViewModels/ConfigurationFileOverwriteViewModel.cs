/*
 * Lets the user choose which of a set of configuration files to overwrite. Each name becomes an
 * item view model whose IsSelected changes are watched. AllSelected is kept in two-way sync with
 * the items: changing it sets every item, and changing any item recomputes it. OverwriteCommand
 * raises OverwriteEvent with the selected names and then closes the window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace NODE.Desktop.ViewModels;

public partial class ConfigurationFileOverwriteViewModel : ObservableObject
{
    public ObservableCollection<ConfigurationFileItemViewModel> FileVMs { get; }

    [ObservableProperty]
    private bool allSelected;

    /// <summary>
    /// Re-entrancy guard shared by both sync handlers. While it is true, item changes and
    /// AllSelected changes are ignored, so one bulk update does not feed back into the other
    /// direction.
    /// </summary>
    private bool _isUpdatingAllSelected = false;

    public event EventHandler<bool>? CloseWindowEvent;
    public event EventHandler<List<string>>? OverwriteEvent;
    public IRelayCommand CloseWindowCommand { get; }
    public IRelayCommand OverwriteCommand { get; }

    [ObservableProperty]
    private bool showWindow = false;

    public ConfigurationFileOverwriteViewModel(IEnumerable<string> fileNames)
    {
        FileVMs = new ObservableCollection<ConfigurationFileItemViewModel>(fileNames.Select(fn => new ConfigurationFileItemViewModel(fn)));

        foreach (var f in FileVMs)
            f.PropertyChanged += FileVM_PropertyChanged;

        CloseWindowCommand = new RelayCommand(CloseWindow);
        OverwriteCommand = new RelayCommand(Overwrite);
    }

    private void FileVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConfigurationFileItemViewModel.IsSelected) || _isUpdatingAllSelected)
            return;

        try
        {
            _isUpdatingAllSelected = true;
            // Update AllSelected based on current FileVMs
            AllSelected = FileVMs.Count > 0 && FileVMs.All(f => f.IsSelected);
        }
        finally
        {
            _isUpdatingAllSelected = false;
        }
    }

    private void Overwrite()
    {
        // Names keep the order of FileVMs; for example, files a, b and c with a and c ticked give
        // [a, c].
        var selected = FileVMs
            .Where(f => f.IsSelected)
            .Select(f => f.FileName)
            .ToList();

        OverwriteEvent?.Invoke(this, selected);
        CloseWindow();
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

    partial void OnAllSelectedChanged(bool value)
    {
        if (_isUpdatingAllSelected)
            return;

        try
        {
            _isUpdatingAllSelected = true;
            // With no files it returns early, and AllSelected keeps whatever value was set; the
            // finally block still clears the guard.
            if (FileVMs.Count == 0)
                return;

            foreach (var f in FileVMs)
                f.IsSelected = value;
        }
        finally
        {
            _isUpdatingAllSelected = false;
        }
    }
}
