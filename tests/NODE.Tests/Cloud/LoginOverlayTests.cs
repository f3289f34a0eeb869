/*
 * Drives the real main window headlessly with the program's services pointed at a WebApiStandIn.
 * It tries a wrong password, then a sign-in raced by an Enter key press, then a sign-out from
 * Settings. The provider is kept in a field so Dispose can reach the services the window started.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Models.Authentication;
using NODE.Desktop;
using NODE.Desktop.ViewModels;
using NODE.Desktop.Views;
using NODE.Infrastructure.DAWCommunication.Protocols;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Cloud;

public class LoginOverlayTests : IDisposable
{
    private readonly WebApiStandIn _standIn = new();
    private IServiceProvider? _services;

    [AvaloniaFact]
    public async Task AWrongPasswordKeepsTheOverlayOpenASignInClosesItAndLightsTheCloudAndSignOutForgetsTheToken()
    {
        var services = _services = Program.ConfigureServices(_standIn.Configuration());
        await services.GetRequiredService<IWebAuthenticationService>().CreateUserAsync(new RegisterModel { Email = "ada@example.com", Password = "secret-123" });
        var viewModel = services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The sign-in overlay sits in the window's visual tree, so the test reads its visibility
        // directly.
        var overlay = window.GetVisualDescendants().OfType<LoginWindow>().Single();
        var login = viewModel.LoginViewModel;

        viewModel.OpenLoginWindowCommand.Execute(null);
        login.LoginEmail = "ada@example.com";
        login.LoginPassword = "secret-124";
        await ((IAsyncRelayCommand)login.LoginCommand).ExecuteAsync(null);
        Assert.Equal(("Login failed", true), (login.LoginErrorMessage, overlay.IsVisible));

        // Enter in the password box while the sign-in runs starts no second one.
        var signIns = 0;
        login.CloseWindowEvent += (s, signedIn) => signIns++;
        login.LoginPassword = "secret-123";
        // This run is not awaited yet, so the Enter key below arrives while the sign-in is still
        // running.
        var signIn = ((IAsyncRelayCommand)login.LoginCommand).ExecuteAsync(null);
        var passwordBox = overlay.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "PasswordTextBox");
        passwordBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await signIn;
        // ExecutionTask is the command's latest run. Awaiting it as well means that a second
        // sign-in started by Enter would finish and be counted before the assertion.
        await ((IAsyncRelayCommand)login.LoginCommand).ExecutionTask!;
        // Runs the queued UI-thread work so that the visibility changes made after sign-in reach
        // the controls before they are read.
        Dispatcher.UIThread.RunJobs();
        // A count of 1 means only one sign-in ran. The overlay and its view-model flag are both
        // closed, and the cloud indicator is on.
        Assert.Equal((1, false, false, true), (signIns, overlay.IsVisible, viewModel.IsOverlayVisible, viewModel.CloudCommActive));

        // Settings' Sign out clears the stored token, so the next start's refresh signs nobody in.
        await ((IAsyncRelayCommand)services.GetRequiredService<SettingsViewModel>().CloudLoginCommand).ExecuteAsync(null);
        Assert.False(await services.GetRequiredService<IWebAuthenticationService>().RefreshTokenAsync());
    }

    public void Dispose()
    {
        _standIn.Dispose();
        // The main loop opened the Ableton link, whose UDP port the Ableton tests need.
        (_services?.GetService<ICommunication<OSCAddress>>() as IDisposable)?.Dispose();
    }
}
