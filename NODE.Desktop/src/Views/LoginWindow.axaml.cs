using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace NODE.Desktop.Views;

public partial class LoginWindow : UserControl
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// These handlers are wired by name through KeyDown attributes in the XAML, so renaming a
    /// method breaks that hookup.
    /// </summary>
    private void EmailTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Check if Enter key is pressed
        if (e.Key == Key.Enter)
        {
            // Get the parent StackPanel to find the PasswordTextBox
            if (sender is Control textBox && textBox.Parent is StackPanel stackPanel)
            {
                // The lookup only sees the email box's own StackPanel. The password box must stay
                // a direct child of it and keep the name "PasswordTextBox", or Enter silently does
                // nothing.
                var passwordTextBox = stackPanel.GetVisualChildren()
                    .OfType<TextBox>()
                    .FirstOrDefault(tb => tb.Name == "PasswordTextBox");
                
                if (passwordTextBox != null)
                {
                    passwordTextBox.Focus();
                }
            }
        }
    }

    private void PasswordTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Check if Enter key is pressed
        if (e.Key == Key.Enter)
        {
            // Get the parent StackPanel to find the LoginButton
            if (sender is Control textBox && textBox.Parent is StackPanel stackPanel)
            {
                // LoginButton must sit in the same panel as the password box for Enter to submit.
                var loginButton = stackPanel.GetVisualChildren()
                    .OfType<Button>()
                    .FirstOrDefault(b => b.Name == "LoginButton");
                
                // Command is null when the button has no binding. It runs with a null parameter,
                // as the button sets no CommandParameter, and only when it can execute, as a click would.
                if (loginButton != null && loginButton.Command != null && loginButton.Command.CanExecute(null))
                {
                    // Execute the login command
                    loginButton.Command.Execute(null);
                }
            }
        }
    }

    private void RegisterEmailTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Check if Enter key is pressed
        if (e.Key == Key.Enter)
        {
            // Get the parent StackPanel to find the RegisterPasswordTextBox
            if (sender is Control textBox && textBox.Parent is StackPanel stackPanel)
            {
                var passwordTextBox = stackPanel.GetVisualChildren()
                    .OfType<TextBox>()
                    .FirstOrDefault(tb => tb.Name == "RegisterPasswordTextBox");
                
                if (passwordTextBox != null)
                {
                    passwordTextBox.Focus();
                }
            }
        }
    }

    private void RegisterPasswordTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Check if Enter key is pressed
        if (e.Key == Key.Enter)
        {
            // Get the parent StackPanel to find the RegisterConfirmPasswordTextBox
            if (sender is Control textBox && textBox.Parent is StackPanel stackPanel)
            {
                // The same sibling and name rule applies to the registration fields.
                var confirmPasswordTextBox = stackPanel.GetVisualChildren()
                    .OfType<TextBox>()
                    .FirstOrDefault(tb => tb.Name == "RegisterConfirmPasswordTextBox");
                
                if (confirmPasswordTextBox != null)
                {
                    confirmPasswordTextBox.Focus();
                }
            }
        }
    }
}
