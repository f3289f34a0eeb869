using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Infrastructure.Interfaces;
using NODE.Infrastructure.Services;
using System.Threading.Tasks;


namespace NODE.Infrastructure.Strategies;

/// <summary>
/// Handles the DAW's own devices; the three rack types get a fixed macro layout instead of scanned
/// parameters.
/// </summary>
public class AbletonPluginCreationStrategy : IPluginCreationStrategy
{
    // List of device names that have a special structure
    private readonly List<string> _specialCaseDeviceNames = new()
    {
        "Audio Effect Rack",
        "Instrument Rack",
        "MIDI Effect Rack",
    };

    // Applies to of course Ableton
    public bool AppliesTo(DeviceInfo deviceInfo)
    {
        // Exact, case-sensitive match on the vendor string.
        return deviceInfo.Vendor == "Ableton";
    }

    /// <summary>
    /// Configures the plug-in properties using the specified device information.
    /// </summary>
    /// <remarks>This method sets various properties of the plug-in, including format, background image ID,
    /// colors, category, identifier, and path.</remarks>
    /// <param name="plugin">The plug-in instance to configure. Must not be null.</param>
    /// <param name="deviceInfo">The device information for the plug-in.</param>
    public void ConfigurePlugin(Plugin plugin, DeviceInfo deviceInfo)
    {
        plugin.Format = PluginFormat.ABLETON_INTERNAL;
        // Colors are packed RGB integers; 0xEEFF is 0x00EEFF, with a zero red byte.
        plugin.BackgroundImageId = 3;
        plugin.PrimaryColor = 0xEEFF;
        plugin.SecondaryColor = 0xFFB901;
        plugin.Category = "Uncategorized";
        // The identifier copies the name, so the name must be set before this runs and must be
        // unique among these devices.
        plugin.Identifier = plugin.Name;
        plugin.Path = "Ableton internal";
    }

    /// <summary>
    /// Asynchronously retrieves a list of enforced parameters for the device with the specified name.
    /// </summary>
    /// <param name="deviceInfo">The device information used to determine the Special cases and enforced parameter list. </param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of enforced parameters if
    /// the device name matches one of the supported types; otherwise, an empty list.</returns>
    public Task<List<Parameter>> GetEnforcedParameters(DeviceInfo deviceInfo)
    {
        // Create and return Parameter objects
        List<Parameter> specialCaseParameters = new();
        // Names must match exactly; any other device gets an empty list, not null.
        if (deviceInfo.Name == _specialCaseDeviceNames[0] || deviceInfo.Name == _specialCaseDeviceNames[1] || deviceInfo.Name == _specialCaseDeviceNames[2])
        {
            // MacroHaptic parameter
            specialCaseParameters.Add(CreateParameter(0, "Device On", 2, true, true, "Normal", "0.0"));

            // Macro 1-16 parameters
            for (int i = 1; i <= 16; i++)
            {
                // Indexes 1 to 16 follow on from index 0 with no gaps; 1000 steps makes each macro
                // continuous.
                specialCaseParameters.Add(CreateParameter(i,         $"Macro {i}", 1000, false, true, "Normal", "0.0"));
            }

            // ChainSelector parameter
            specialCaseParameters.Add(CreateParameter(17, "Chain Selector", 128, false, true, "Normal", "0.0"));
        }


        return Task.FromResult(specialCaseParameters);
    }

    /// <summary>
    /// Initializes the specified profile with an initial page, adding plugin-specific parameter mappings for
    /// special case devices.
    /// </summary>
    /// <remarks>If the plugin's name matches a special case, a mapping is added to the initial page for each
    /// parameter defined in the plugin. This method creates the profile's page collection if it is null.</remarks>
    /// <param name="profile">The profile to initialize. An initial page is added to its pages.</param>
    /// <param name="plugin">The plugin whose name and parameters are used to configure the profile layout. Must not be null.</param>
    public void InitializeProfile(Profile profile, Plugin plugin)
    {
        // Existing pages are kept; the new page is appended after them.
        if (profile.ProfilePages == null)
        {
            profile.ProfilePages = new List<ProfilePage>();
        }

        var initialPage = DefaultProfileLayoutService.CreateInitialPage();
        initialPage.Profile = profile;
        initialPage.ProfileId = profile.Id;
        // A plain name check, so it also runs for plugins saved before their parameters were
        // enforced.
        if (_specialCaseDeviceNames.Contains(plugin.Name))
        {
            if (plugin.Parameters != null && plugin.Parameters.Any())
            {
                foreach (var parameter in plugin.Parameters)
                {
                    var mapping = new ParameterMapping()
                    {
                        Parameter = parameter,
                        Steps = (ushort)parameter.Steps,
                        DeviceIndex = -1, // Typically would be set when the device is chosen
                        DeviceValue = new DeviceValue
                        {
                            MinValue = 0,
                            MaxValue = 1,
                            CurrentValue = 0,
                            ValueString = parameter.DefaultValue,
                            Enabled = true
                        },
                    };

                    // Only the bypass parameter, Device On, becomes a toggle; the rest keep the
                    // default control type.
                    if (parameter.Bypass == true)
                    {
                        mapping.ControlType = ControlType.Toggle;
                    }

                    // Runs after the control type is set, so the toggle choice is taken into
                    // account.
                    mapping.ConfigureFromDeviceValue();
                    
                    initialPage.ParameterMappings.Add(mapping);
                }
            }
        }

        // The page is always added, empty for devices without a special case.
        profile.ProfilePages.Add(initialPage);
    }

    public bool HasEnforcedStructure(DeviceInfo deviceInfo )
    {
        return _specialCaseDeviceNames.Contains(deviceInfo.Name);
    }

    // Helper method to create Parameter objects
    private Parameter CreateParameter(int index, string name, int steps, bool bypass = false, bool automatable = true, string orientation = "Normal", string defaultValue = "0.0", string unit = "")
    {
        // Create and return Parameter object
        return new Parameter
        {
            Index = index,
            Name = name,
            Discrete = steps <= 2 ? true : false,
            Automatable = automatable,
            Orientation = orientation,
            DefaultValue = defaultValue,
            Unit = unit,
            ValueStrings = new List<string>(),
            Bypass = bypass,
            Steps = steps,
            UniqueId = "N/A"
        };
    }
}
