using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using NODE.Core.Models;
using NODE.Core.Enums;
using NODE.Desktop.ViewModels;
using NODE.Infrastructure.Services;

namespace NODE.Desktop.Views;

public partial class ProfilesView : UserControl
{
    public ProfilesView()
    {
        InitializeComponent();
    }

    private void TextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // The text also changes while the tab's view is being detached, with no DataContext.
        (DataContext as ProfilesViewModel)?.FilterChanged();
    }

    /// <summary>
    /// Assigns the clicked parameter to the selected control, then clears the list selection so
    /// that picking the same item again raises this event again.
    /// </summary>
    private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var listBox = (ListBox)sender;

        // Running when removing selection
        if (listBox.SelectedItems.Count == 0)
        {
            // UnselectAll at the end of this handler raises the event again with nothing selected,
            // and this return ends that second pass.
            return;
        }

        var vm = (ProfilesViewModel)DataContext;

        // Running if value is null
        var currentParameterVM = vm?.SelectedPage?.SelectedParameterVM;
        if (currentParameterVM is null) return;

        // Get selected parameter
        var selectedParam = vm.SelectedListParameter;
        if (selectedParam is null) return;

        // If selecting None, unassign the parameter
        if (selectedParam.Name == "None")
        {
            currentParameterVM.RemoveParameterMapping();
        }
        else
        {
            // Matches the exact runtime type, so any other view model type, subclasses included,
            // is mapped as a knob.
            var paramType = currentParameterVM.GetType() == typeof(GarrotiaButtonViewModel) ? ControlType.Button : ControlType.Knob; 
            currentParameterVM.SetParameterMapping(PluginScanParserService.CreateMappingFromParameter(selectedParam, null, paramType));
        }

        // Unhighlight the selected parameter section
        vm.HighlightParameterSection(false);

        // Unselect item in list
        listBox.UnselectAll();
    }

    private void ScrollViewer_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        bool topFadeVisible, bottomFadeVisible;
        var scrollViewer = (ScrollViewer)sender;

        // The comparisons are exact, so a list that fits without scrolling has offset 0 and takes
        // this branch.
        if (scrollViewer?.Offset.Y == 0)
        {
            // At the top, only show bottom fade
            topFadeVisible = false;
            bottomFadeVisible = true;
        }
        else if (scrollViewer?.Offset.Y == scrollViewer?.Extent.Height - scrollViewer?.Viewport.Height)
        {
            // At the bottom, only show top fade
            topFadeVisible = true;
            bottomFadeVisible = false;
        }
        else
        {
            // In between, show both
            topFadeVisible = true;
            bottomFadeVisible = true;
        }

        // Update the fade rectangle visibility
        var vm = (ProfilesViewModel)DataContext;
        vm.ParametersTopFadeVisible = topFadeVisible;
        vm.ParametersBottomFadeVisible = bottomFadeVisible;
    }

    private void HamburgerMenu_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        var vm = DataContext as ProfilesViewModel;

        // Get sender
        if (sender is Control control && vm != null)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }

        // The press is marked handled even when no flyout is shown.
        e.Handled = true;
    }
}
