/*
 * Drives a login and registration window. Both async commands check the bound fields, call the
 * authentication service and show failures through LoginErrorMessage or RegisterErrorMessage
 * rather than throwing. On success they set the settings service to online, store the returned
 * user id, and raise CloseWindowEvent with true. The close command hides the window and raises the
 * event with false. ShowLoadingAnimation is true only while a service call's try block runs.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NODE.Core.Enums;
using NODE.Core.Models.Authentication;
using NODE.Infrastructure.Services;

namespace NODE.Desktop.ViewModels;

public partial class LoginWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Passed as the second argument to the logger calls made during registration.
    /// </summary>
    private readonly string _loggerPrefix = "LOGINWINDOW";
    
    private readonly ILoggerService _logger;
    private readonly IWebAuthenticationService _authenticationService;
    private readonly ISettingsService _settingsService;
    
    [ObservableProperty]
    private bool showWindow = false;
    
    [ObservableProperty]
    private string loginEmail;
    [ObservableProperty]
    private string loginPassword;
    [ObservableProperty]
    private string loginErrorMessage;
    
    [ObservableProperty]
    private string registerEmail;
    [ObservableProperty]
    private string registerUsername;
    [ObservableProperty]
    private string registerPassword;
    [ObservableProperty]
    private string registerConfirmPassword;
    [ObservableProperty]
    private string registerErrorMessage;

    [ObservableProperty]
    private bool registerSubscribeToNewsletter;
    
    [ObservableProperty]
    private CustomerType registerCustomerType;

    [ObservableProperty]
    private bool showLoadingAnimation = false;
    
    public IRelayCommand LoginCommand { get; }
    public IRelayCommand RegisterCommand { get; }
    public IRelayCommand CloseWindowCommand { get; }
    
    /// <summary>
    /// Raised directly with no null check, so a subscriber must be attached before any command can
    /// reach an Invoke call.
    /// </summary>
    public event EventHandler<bool> CloseWindowEvent;
    
    /// <summary>
    /// Each command is created once here and wraps one private method.
    /// </summary>
    public LoginWindowViewModel(ILoggerService loggerService, IWebAuthenticationService authenticationService, ISettingsService settingsService)
    {
        _logger = loggerService;
        _authenticationService = authenticationService;
        
        LoginCommand = new AsyncRelayCommand(ExecuteLoginCommandAsync);
        RegisterCommand = new AsyncRelayCommand(ExecuteRegisterCommandAsync);
        CloseWindowCommand = new RelayCommand(CloseWindow);

        _settingsService = settingsService;
    }
    
    
    /// <summary>
    /// Only toggles ShowWindow and never raises CloseWindowEvent, unlike CloseWindow.
    /// </summary>
    public void ShowLoginWindow(bool show)
    {
        this.ShowWindow = show;
    }

    private void CloseWindow()
    {
        ShowWindow = false;
        CloseWindowEvent.Invoke(this, false);
    }

    private async Task ExecuteLoginCommandAsync()
    {
        try
        {
            // The flag is set inside the try, so the finally clears it even when the empty-field
            // check returns early.
            ShowLoadingAnimation = true;
            LoginErrorMessage = string.Empty;

            // IsNullOrEmpty lets whitespace-only input through to the service.
            if (string.IsNullOrEmpty(LoginEmail) || string.IsNullOrEmpty(LoginPassword))
            {
                LoginErrorMessage = "Email and password cannot be empty";
                return;
            }
            
            LoginModel loginRequest = new LoginModel
            {
                Email = LoginEmail,
                Password = LoginPassword
            };
            
            // userId is parsed with Guid.Parse, which throws FormatException on non-GUID text;
            // that exception falls into the catch below and its message is shown.
            var (success, userId) = await _authenticationService.LoginAsync(loginRequest);
            
            if (success)
            {
                Console.WriteLine("User logged in");
                _settingsService.Online = true;
                _settingsService.UserId = Guid.Parse(userId);
                CloseWindowEvent.Invoke(this, true);
            }
            else
            {
                LoginErrorMessage = "Login failed";
            }
        }
        catch (Exception ex)
        {
            // Messages are matched by their exact text. For example, "Login failed. Response
            // status code: Forbidden" becomes the cloud-unavailable text. Any unmatched message is
            // shown verbatim.
            if (ex.Message == "Login failed. Response status code: Forbidden")
            {
                LoginErrorMessage = "Cloud service is not available.\nTry again later";
            } else if (ex.Message.StartsWith("No connection could be made"))
            {
                LoginErrorMessage = "No connection could be made to the cloud.\nCheck your internet connection";
            } else if (ex.Message == "Login failed. Response status code: BadRequest")
            {
                LoginErrorMessage = "Login failed";
            }
            else
            {
                LoginErrorMessage = ex.Message;
            }

        }
        finally
        {
            ShowLoadingAnimation = false;
        }
    }

    /// <summary>
    /// The checks run in order, and the first failure sets RegisterErrorMessage and returns before
    /// any loading animation or service call.
    /// </summary>
    private async Task ExecuteRegisterCommandAsync()
    {
        RegisterErrorMessage = string.Empty;
        
        // check if email is in valid format
        if (string.IsNullOrEmpty(RegisterEmail) || !RegisterEmail.Contains("@") || !RegisterEmail.Contains("."))
        {
            RegisterErrorMessage = "Invalid email address";
            return;
        }
        
        // check if password is at least 8 chars long
        if (string.IsNullOrEmpty(RegisterPassword) || RegisterPassword.Length < 8)
        {
            RegisterErrorMessage = "Password must be at least 8 characters long";
            return;
        }
        
        // check if password contains letters and numbers
        var passwordChars = RegisterPassword.ToArray();
        // For example, "abcdefgh" fails here. "abcd1234" passes here but fails the next check.
        // "abcd123!" passes both.
        if (!passwordChars.Any(char.IsLetter) || !passwordChars.Any(char.IsDigit))
        {
            RegisterErrorMessage = "Password must contain letters and numbers";
            return;
        }
        
        // check if password contains special characters
        if (passwordChars.All(char.IsLetterOrDigit))
        {
            RegisterErrorMessage = "Password must contain special characters";
            return;
        }
        
        // check if passwords match
        if (RegisterPassword != RegisterConfirmPassword)
        {
            RegisterErrorMessage = "Passwords do not match";
            return;
        }

        // CustomerType is always Individual; the bound RegisterCustomerType and RegisterUsername
        // are not sent.
        RegisterModel registerRequest = new RegisterModel()
        {
            Email = RegisterEmail,
            Password = RegisterPassword,
            SubscribeToNewsLetter = registerSubscribeToNewsletter,
            CustomerType = CustomerType.Individual
        };
        
        // The try starts after validation, so validation failures never toggle the loading
        // animation.
        try
        {
            ShowLoadingAnimation = true;
            
            var (success, userId) = await _authenticationService.CreateUserAsync(registerRequest);
            
            if (success)
            {
                _logger.Log("User registered", this._loggerPrefix);
                _settingsService.Online = true;
                // As in login, Guid.Parse throws on non-GUID text. That lands in the catch below.
                _settingsService.UserId = Guid.Parse(userId);
                CloseWindowEvent.Invoke(this, true);
            }
            else
            {
                _logger.LogWarning("Registration failed", this._loggerPrefix);
                RegisterErrorMessage = "Registration failed";
            }
        }
        catch (Exception ex)
        {
            // Unlike login, every exception message is shown as-is, with no mapping to friendlier
            // text.
            RegisterErrorMessage = ex.Message;
        }
        finally
        {
            ShowLoadingAnimation = false;
        }
    }
}
