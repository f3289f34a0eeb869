/*
 * Backs a two-choice prompt. The view binds to the four texts and to ShowWindow, and its two
 * buttons run Option1Command and Option2Command. Subscribe to the events before showing the
 * prompt, because an answer that has no handler raises nothing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NODE.Desktop.ViewModels;

/// <summary>
/// A question with two answers. Either answer hides the dialog, then raises its event.
/// </summary>
public partial class OptionDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string message;

    [ObservableProperty]
    private string option1Text;

    [ObservableProperty]
    private string option2Text;

    [ObservableProperty]
    private bool showWindow = false;

    public event EventHandler? Option1Event;
    public event EventHandler? Option2Event;

    public IRelayCommand Option1Command { get; }
    public IRelayCommand Option2Command { get; }

    public OptionDialogViewModel(string title, string message, string option1Text, string option2Text)
    {
        Title = title;
        Message = message;
        Option1Text = option1Text;
        Option2Text = option2Text;

        Option1Command = new RelayCommand(Option1);
        Option2Command = new RelayCommand(Option2);
    }

    public void Show(bool show)
    {
        // Show(false) hides the prompt without raising either event, unlike the two answers.
        ShowWindow = show;
    }

    private void Option1()
    {
        // ShowWindow is cleared before the event fires, so a handler can call Show(true) to reopen
        // the prompt.
        ShowWindow = false;
        Option1Event?.Invoke(this, EventArgs.Empty);
    }

    private void Option2()
    {
        ShowWindow = false;
        Option2Event?.Invoke(this, EventArgs.Empty);
    }
}
