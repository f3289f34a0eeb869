/*
 * Keeps four rows of six control view models in step with the mapping service: top and bottom
 * knobs for slots 0–11, and top and bottom buttons for slots 0–11. A profile-data event stores the
 * plugin and profile and redraws the current page: mapped controls get their mapping and colours,
 * and every unmapped slot is hidden. A parameter-mapping event updates just the one control it
 * names. Knob slots use DeviceIndex as it is, while button slots use DeviceIndex minus
 * GarrotiaDeviceInfo.NumberOfKnobs. Colours are applied per slot, so a knob's primary colour and
 * the same-numbered button's secondary colour are set together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NODE.Core.Models;
using NODE.Core.Enums;
using NODE.Core.Entities;
using System.Linq;
using Avalonia.Media;
using NODE.Infrastructure.Services;
using System.Collections.ObjectModel;

namespace NODE.Desktop.ViewModels
{
    public partial class GarrotiaViewModel : ViewModelBase
    {
        /// <summary>
        /// Both events used by this class come from this service, and they are subscribed in the
        /// constructor.
        /// </summary>
        private readonly IMappingService _mappingService;

        [ObservableProperty]
        public string pageName = "";

        [ObservableProperty]
        public string pluginName = "";

        /// <summary>
        /// Set only by OnProfileDataChanged from a non-null pair. Until then _profile is null, and
        /// UpdateColors returns without changing anything.
        /// </summary>
        private NODE.Core.Models.Plugin _plugin;
        private NODE.Core.Models.Profile _profile;

        public ObservableCollection<GarrotiaKnobViewModel> TopRowKnobs { get; set; }
            
        public ObservableCollection<GarrotiaButtonViewModel> TopRowButtons { get; set; }
        
        public ObservableCollection<GarrotiaButtonViewModel> BottomRowButtons { get; set; }

        public ObservableCollection<GarrotiaKnobViewModel> BottomRowKnobs { get; set; }

        public GarrotiaViewModel(IMappingService mappingService)
        {
            _mappingService = mappingService;

            // The index passed to each knob equals its global slot: 0–5 are top-row knobs and 6–11
            // are bottom-row knobs, matching the offsets in SetKnobParameter and HideKnob.
            TopRowKnobs = new ObservableCollection<GarrotiaKnobViewModel>()
            {
                new GarrotiaKnobViewModel(index: 0),
                new GarrotiaKnobViewModel(index: 1),
                new GarrotiaKnobViewModel(index: 2),
                new GarrotiaKnobViewModel(index: 3),
                new GarrotiaKnobViewModel(index: 4),
                new GarrotiaKnobViewModel(index: 5),
            };

            TopRowButtons = new ObservableCollection<GarrotiaButtonViewModel>()
            {
                new GarrotiaButtonViewModel(index: 0),
                new GarrotiaButtonViewModel(index: 1),
                new GarrotiaButtonViewModel(index: 2),
                new GarrotiaButtonViewModel(index: 3),
                new GarrotiaButtonViewModel(index: 4),
                new GarrotiaButtonViewModel(index: 5),
            };

            // Button slots 6–11 live in the bottom row, so an offset button index of 6 or more
            // lands here.
            BottomRowButtons = new ObservableCollection<GarrotiaButtonViewModel>()
            {
                new GarrotiaButtonViewModel(index: 6),
                new GarrotiaButtonViewModel(index: 7),
                new GarrotiaButtonViewModel(index: 8),
                new GarrotiaButtonViewModel(index: 9),
                new GarrotiaButtonViewModel(index: 10),
                new GarrotiaButtonViewModel(index: 11),
            };

            BottomRowKnobs = new ObservableCollection<GarrotiaKnobViewModel>()
            {
                new GarrotiaKnobViewModel(index: 6),
                new GarrotiaKnobViewModel(index: 7),
                new GarrotiaKnobViewModel(index: 8),
                new GarrotiaKnobViewModel(index: 9),
                new GarrotiaKnobViewModel(index: 10),
                new GarrotiaKnobViewModel(index: 11),
            };

            // Subscribing here means updates arrive without callers driving them, and a mapping
            // event can arrive before any profile data has been seen.
            _mappingService.ParameterMappingChanged += OnParameterMappingChanged;
            _mappingService.ProfileDataChanged += OnProfileDataChanged;
        }

        private void OnProfileDataChanged(object? sender, (NODE.Core.Models.Plugin plugin, NODE.Core.Models.Profile profile) data)
        {
            // The previous _plugin and _profile are kept in this case, so a later UpdateColors
            // still acts on the older profile.
            if (data.plugin == null || data.profile == null)
            {
                HideControlsAndShowText("No plugin selected");
                return;
            }

            _plugin = data.plugin;
            _profile = data.profile;

            SetFromPluginAndProfile(_plugin, _profile);
        }

        private void OnParameterMappingChanged(object? sender, NODE.Core.Models.IParameterMapping parameterMapping)
        {
            // Other control types are ignored. Only the named control changes: other slots are not
            // recoloured or hidden.
            switch (parameterMapping.ControlType)
            {
                case ControlType.Knob:
                    SetKnobParameter(parameterMapping);
                    break;
                case ControlType.Button:
                    SetButtonParameter(parameterMapping);
                    break;
                default:
                    break;

            }
        }

        public void SetFromPluginAndProfile(NODE.Core.Models.Plugin plugin, NODE.Core.Models.Profile profile)
        {
            // Returning here leaves the names and controls of the previous profile on screen.
            if (profile.ProfilePages == null || profile.ProfilePages.Count == 0)
            {
                return;
            }

            PluginName = plugin.Name;
            // currentPageIndex must lie within ProfilePages, or ElementAt throws.
            PageName = profile.ProfilePages.ElementAt(profile.currentPageIndex).PageName;

            // The flags record which slots received a mapping in this pass, so that every other
            // slot can be hidden afterwards. They are new arrays on each call, so slots used by an
            // earlier page do not carry over.
            var knobUsed = new bool[GarrotiaDeviceInfo.NumberOfKnobs];
            var buttonUsed = new bool[GarrotiaDeviceInfo.NumberOfSoftButtons];

            var mappings = profile.ProfilePages.ElementAt(profile.currentPageIndex).ParameterMappings;
            if (mappings == null)
            {
                // A page without mappings leaves every control unmapped, so all are hidden.
                HideControlsAndShowText(plugin.Name);
                return;
            }
            // The range is bounded by NumberOfKnobs. An out-of-range mapping is skipped, and its
            // slot is hidden at the end if nothing else used it.
            var knobMappings = mappings.ToList().FindAll(p => p.ControlType == ControlType.Knob);
            foreach (var mapping in knobMappings)
            {
                int index = mapping.DeviceIndex;
                if (index >= 0 && index < GarrotiaDeviceInfo.NumberOfKnobs)
                {
                    SetKnobParameter(mapping);

                    // An override of 0 counts as no override, so the plugin colours apply. This
                    // also colours the button with the same slot number, because SetColor uses one
                    // index for both.
                    if (profile.PrimaryColorOverride != 0)
                    {
                        SetColor(index, profile.PrimaryColorOverride, profile.SecondaryColorOverride);
                    }
                    else
                    {
                        SetColor(index, plugin.PrimaryColor, plugin.SecondaryColor);
                    }
                    // If two mappings share a slot, both are applied in order, so the later one
                    // wins.
                    knobUsed[index] = true;
                }
            }

            var buttonMappings = mappings.ToList().FindAll(p => p.ControlType == ControlType.Button);
            foreach (var mapping in buttonMappings)
            {
                // For example, if NumberOfKnobs is 12, DeviceIndex 14 gives slot 2, which is the
                // third top-row button. DeviceIndex 5 gives −7 and is skipped.
                int index = mapping.DeviceIndex - GarrotiaDeviceInfo.NumberOfKnobs;
                if (index >= 0 && index < GarrotiaDeviceInfo.NumberOfSoftButtons)
                {
                    SetButtonParameter(mapping);
                    buttonUsed[index] = true;
                }
            }

            // Hiding runs only after all mappings have been applied, so a slot is hidden only if
            // no mapping on this page claimed it.
            for (int i = 0; i < knobUsed.Length; i++)
            {
                if (!knobUsed[i])
                {
                    HideKnob(i);
                }
            }

            for (int i = 0; i < buttonUsed.Length; i++)
            {
                if (!buttonUsed[i])
                {
                    HideButton(i);
                }
            }
        }

        /// <summary>
        /// PluginName shows the message in place of a name, while PageName keeps its last value.
        /// </summary>
        private void HideControlsAndShowText(string textToShow)
        {
            for (int i = 0; i < GarrotiaDeviceInfo.NumberOfKnobs; ++i)
            {
                HideKnob(i);
            }
            for (int i = 0; i < GarrotiaDeviceInfo.NumberOfSoftButtons; ++i)
            {
                HideButton(i);
            }

            PluginName = textToShow;
        }

        /// <summary>
        /// For example, DeviceIndex 8 is past the six top knobs and goes to BottomRowKnobs[2].
        /// Indexes outside 0–11 are ignored without error.
        /// </summary>
        public void SetKnobParameter(IParameterMapping parameterMapping)
        {
            var index = parameterMapping.DeviceIndex;
            if (index >= 0 && index < TopRowKnobs.Count)
                TopRowKnobs[index].SetParameterMapping(parameterMapping);
            else if (index >= TopRowKnobs.Count && index < TopRowKnobs.Count + BottomRowKnobs.Count)
                BottomRowKnobs[index - TopRowKnobs.Count].SetParameterMapping(parameterMapping);
        }

        /// <summary>
        /// This uses the same offset as SetFromPluginAndProfile, so knob and button device indexes
        /// do not overlap.
        /// </summary>
        public void SetButtonParameter(IParameterMapping parameterMapping)
        {
            var index = parameterMapping.DeviceIndex - GarrotiaDeviceInfo.NumberOfKnobs;
            if (index >= 0 && index < TopRowButtons.Count)
                TopRowButtons[index].SetParameterMapping(parameterMapping);
            else if (index >= TopRowButtons.Count && index < TopRowButtons.Count + BottomRowButtons.Count)
                BottomRowButtons[index - TopRowButtons.Count].SetParameterMapping(parameterMapping);
        }

        /// <summary>
        /// This takes the already-offset slot index, not a DeviceIndex.
        /// </summary>
        public void HideButton(int index)
        {
            if (index >= 0 && index < TopRowButtons.Count)
                TopRowButtons[index].HideButton();
            else if (index >= TopRowButtons.Count && index < TopRowButtons.Count + BottomRowButtons.Count)
                BottomRowButtons[index - TopRowButtons.Count].HideButton();
        }

        public void HideKnob(int index)
        {
            if (index >= 0 && index < TopRowKnobs.Count)
                TopRowKnobs[index].HideKnob();
            else if (index >= TopRowKnobs.Count && index < TopRowKnobs.Count + BottomRowKnobs.Count)
                BottomRowKnobs[index - TopRowKnobs.Count].HideKnob();
        }

        /// <summary>
        /// Bits 16–23, 8–15 and 0–7 give red, green and blue, and any higher bits are not read. For
        /// example, 0xFF8000 gives R=255, G=128, B=0. The colour's string form is then parsed back
        /// into a brush.
        /// </summary>
        public void SetColor(int index, uint primaryColorUint, uint secondaryColorUint)
        {
            byte primaryR = (byte)((primaryColorUint >> 16) & 0xFF); // Red
            byte primaryG = (byte)((primaryColorUint >> 8) & 0xFF);  // Green
            byte primaryB = (byte)(primaryColorUint & 0xFF);         // Blue
            Color primaryColor = Color.FromRgb(primaryR, primaryG, primaryB);
            var primaryColorBrush = Avalonia.Media.Brush.Parse(primaryColor.ToString());

            byte secondaryR = (byte)((secondaryColorUint >> 16) & 0xFF); // Red
            byte secondaryG = (byte)((secondaryColorUint >> 8) & 0xFF);  // Green
            byte secondaryB = (byte)(secondaryColorUint & 0xFF);         // Blue
            Color secondaryColor = Color.FromRgb(secondaryR, secondaryG, secondaryB);
            var secondaryColorBrush = Avalonia.Media.Brush.Parse(secondaryColor.ToString());


            // The same slot index picks a knob for the primary brush and, below, a button for the
            // secondary brush. So recolouring knob slot 3 also recolours top-row button 3.
            if (index >= 0 && index < TopRowKnobs.Count)
                TopRowKnobs[index].SetColor(primaryColorBrush);
            else if (index >= TopRowKnobs.Count && index < TopRowKnobs.Count + BottomRowKnobs.Count)
                BottomRowKnobs[index - TopRowKnobs.Count].SetColor(primaryColorBrush);

            if (index >= 0 && index < TopRowButtons.Count)
                TopRowButtons[index].SetColor(secondaryColorBrush);
            else if (index >= TopRowButtons.Count && index < TopRowButtons.Count + BottomRowButtons.Count)
                BottomRowButtons[index - TopRowButtons.Count].SetColor(secondaryColorBrush);

        }

        /// <summary>
        /// Recolours the mapped knob slots of the shown page with the plugin's new colours, as
        /// SetFromPluginAndProfile does; a profile with a colour override keeps its own.
        /// </summary>
        public void UpdateColors(uint primaryColor, uint secondaryColor)
        {
            // This returns early when there is no stored profile, the profile has no pages, or the
            // profile has its own colour override, which takes precedence.
            if (_profile?.ProfilePages == null || _profile.ProfilePages.Count == 0 || _profile.PrimaryColorOverride != 0)
            {
                return;
            }

            // As in SetFromPluginAndProfile, currentPageIndex must be a valid page index.
            var mappings = _profile.ProfilePages.ElementAt(_profile.currentPageIndex).ParameterMappings;
            // Null mappings become an empty sequence. Only in-range knob mappings are recoloured,
            // so hidden slots keep their colours.
            foreach (var mapping in mappings?.Where(p => p.ControlType == ControlType.Knob && p.DeviceIndex >= 0 && p.DeviceIndex < GarrotiaDeviceInfo.NumberOfKnobs) ?? [])
            {
                SetColor(mapping.DeviceIndex, primaryColor, secondaryColor);
            }
        }
    }
}
