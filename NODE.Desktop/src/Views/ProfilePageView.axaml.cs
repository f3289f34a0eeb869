/*
 * Handles taps on the profile page. A tap on a Border or TextBlock whose data context is a
 * parameter view model selects that parameter in the page's view model, and a tap elsewhere on the
 * grid clears the selection. The two handlers share the controlTapped flag, so Control_Tapped must
 * run before Grid_Tapped for the same tap.
 */
using System.Reflection.Metadata;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NODE.Desktop.Views;

public partial class ProfilePageView : UserControl
{
    #region Fields
    
    /// <summary>
    /// Set when Control_Tapped selects a parameter; Grid_Tapped reads it, then resets it to false.
    /// </summary>
    private bool controlTapped = false;
    
    #endregion Fields

    #region Methods
#pragma warning disable AVLN3001 
    public ProfilePageView() => this.InitializeComponent();
#pragma warning restore AVLN3001

    private void Control_Tapped(object? sender, TappedEventArgs e)
    {
        // A DataContext of any other non-null type makes this cast throw.
        ViewModels.ProfilePageViewModel? profilePageVM = (ViewModels.ProfilePageViewModel?)DataContext;
        
        if (profilePageVM != null)
        {
            object? source = e.Source;
            
            if (source != null)
            {
                ViewModels.IParameterViewModelBase? parameterBase = null;
                
                // This is an exact type match, so subclasses of Border and TextBlock select
                // nothing.
                if (source.GetType() == typeof(Border))
                {
                    Border border = (Border)source;
                    
                    object? context = border.DataContext;
                    
                    if (context != null)
                    {
                        // A non-null context of another type makes this cast throw.
                        parameterBase = (ViewModels.IParameterViewModelBase)context;
                    }
                }
                else if (source.GetType() == typeof(TextBlock))
                {
                    TextBlock textBlock = (TextBlock)source;
                    
                    object? context = textBlock.DataContext;
                    
                    if (context != null)
                    {
                        parameterBase = (ViewModels.IParameterViewModelBase)context;
                    }
                }
                
                if (parameterBase != null)
                {
                    // The selection is set before ParameterSelected(true) is called.
                    profilePageVM.SelectedParameterVM = parameterBase;
                    profilePageVM.ParameterSelected(true);
                    controlTapped = true;
                }
            }
        }
    }
    
    private void Grid_Tapped(object? sender, TappedEventArgs e)
    {
        // This skips clearing when the same tap has just selected a parameter.
        if (!controlTapped)
        {
            ViewModels.ProfilePageViewModel? profilePageVM = (ViewModels.ProfilePageViewModel?)DataContext;
            
            if (profilePageVM != null)
            {
                profilePageVM.SelectedParameterVM = null;
                profilePageVM.ParameterSelected(false);
            }
        }
        
        // The flag is reset on every tap, so it only covers the current one.
        controlTapped = false;
    }
    
    #endregion Methods
}
