/*
 * Front tab view model that owns a GarrotiaViewModel built on the same mapping service and exposes
 * it for display. It shows a connect prompt and dims the page while the device is disconnected,
 * and raises EditProfileEvent with the current profile. It forwards plugin colour changes only
 * when they concern the current profile's plugin.
 */
using System;
using NODE.Desktop.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NODE.Infrastructure.Services;
using NODE.Core.Models;
namespace NODE.Desktop.ViewModels
{
    public partial class FrontpageViewModel : TabViewModelBase
    {
        private readonly IMappingService _mappingService;
        public GarrotiaViewModel GarrotiaViewModel { get; }

        [ObservableProperty]
        private string deviceConnectionMessage = "";

        [ObservableProperty]
        private float mainOpacity = 1;

        public IRelayCommand EditProfileCommand { get; }
        public event EventHandler<Profile> EditProfileEvent;
        private readonly ProfilesViewModel _profilesViewModel;
        private readonly PluginScannerService _pluginScannerService;


        public FrontpageViewModel(IMappingService mappingService, ProfilesViewModel profilesViewModel, PluginScannerService pluginScannerService)
        {
            Title = "Frontpage";
            _mappingService = mappingService;
            GarrotiaViewModel = new GarrotiaViewModel(_mappingService);

            _profilesViewModel = profilesViewModel;
            EditProfileCommand = new RelayCommand(EditProfile);
            _pluginScannerService = pluginScannerService;
            // Checked only once, at construction, so a scan that starts or ends later does not
            // change this text here.
            if (_pluginScannerService.IsInitialScanningRunning())
            {
                GarrotiaViewModel.PluginName = "Initial plugin scan in progress";
            }
        }

        private void EditProfile()
        {
            // Without a current profile nothing is raised, so subscribers always receive a
            // non-null profile.
            Profile? profile = _mappingService.GetCurrentProfile();
            if (profile != null)
            {
                EditProfileEvent?.Invoke(this, profile);
            }
        }

        public void DeviceConnected(bool connected)
        {
            // Disconnected gives the prompt and opacity 0.2; connected clears the prompt and
            // restores 1.
            DeviceConnectionMessage = connected ? "" : "Please connect Garrotia";
            MainOpacity = connected ? 1 : 0.2f;
        }

        public void UpdatePluginData(NODE.Core.Models.Plugin plugin)
        {
            // A null plugin, or one other than the current plugin, leaves the current colours
            // unchanged.
            if (plugin == null || plugin.Id != _mappingService.GetCurrentProfile()?.PluginId) return;
            // Whether these colours are applied at all is decided by UpdateColors, which skips
            // profiles with their own colour override.
            GarrotiaViewModel.UpdateColors(plugin.PrimaryColor, plugin.SecondaryColor);
        }
    }
}
