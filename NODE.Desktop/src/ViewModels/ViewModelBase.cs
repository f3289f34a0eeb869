/*
 * Common base that gives every view model ObservableObject change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NODE.Desktop.ViewModels;

public class ViewModelBase : ObservableObject
{
}
