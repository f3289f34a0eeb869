/*
 * Shows one profile page as four rows of six controls (top and bottom knobs, top and bottom
 * buttons) and moves parameter mappings between the page and those controls. SetPage, run from the
 * constructor, puts each of the page's knob and button mappings on the control at its device index
 * and hides every control left without one. GetParameterMappingsOnPage works the other way. It
 * pairs each control with the page mapping at its device index and rebuilds, through the
 * UpdateParameterFrom helpers, any mapping whose parameter no longer matches the control, writing
 * into the page's own mapping object when one exists. The selected control is tracked separately
 * for the selection event and mapping lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using NODE.Core.Enums;
using NODE.Core.Entities;
using NODE.Core.Models;

namespace NODE.Desktop.ViewModels
{
    public partial class ProfilePageViewModel : ViewModelBase
    {

        [ObservableProperty] public string pageName = "";

        /// <summary>
        /// Set through SetSelectedParameter; GetSelectedParameterMapping returns null while this is
        /// still null.
        /// </summary>
        [ObservableProperty] public IParameterViewModelBase selectedParameterVM = null;

        /// <summary>
        /// Built with knob indices 0 to 5, which SetKnobParameter and HideKnob address directly.
        /// </summary>
        public ObservableCollection<GarrotiaKnobViewModel> TopRowKnobs { get; set; }
        /// <summary>
        /// Built with button indices 0 to 5; SetButtonParameter and HideButton address them by
        /// button index, not by device index.
        /// </summary>
        public ObservableCollection<GarrotiaButtonViewModel> TopRowButtons { get; set; }

        /// <summary>
        /// Button indices 6 to 11; for example, button index 8 reaches BottomRowButtons[2].
        /// </summary>
        public ObservableCollection<GarrotiaButtonViewModel> BottomRowButtons { get; set; }

        /// <summary>
        /// Knob indices 6 to 11; for example, knob index 9 reaches BottomRowKnobs[3].
        /// </summary>
        public ObservableCollection<GarrotiaKnobViewModel> BottomRowKnobs { get; set; }

        #region Events

        public event EventHandler<bool> ParameterSelectedEvent;

        #endregion

        /// <summary>
        /// Its ParameterMappings are read by SetPage and GetParameterMappingsOnPage, and existing
        /// entries are changed in place by CopyFrom when a control's parameter differs.
        /// </summary>
        ProfilePage _page;

        /// <summary>
        /// Candidate parameters for rebuilding a mapping: knobs find theirs by Id, buttons by name.
        /// </summary>
        List<Parameter> _Parameters;

        /// <summary>
        /// Only passed on to CreateMappingFromParameter when a mapping is rebuilt.
        /// </summary>
        Plugin _plugin;

        public ProfilePageViewModel(ProfilePage page, List<Parameter> parameters, Plugin plugin)
        {
            _page = page;

            _Parameters = parameters;

            _plugin = plugin;

            TopRowKnobs = new ObservableCollection<GarrotiaKnobViewModel>
            {
                new GarrotiaKnobViewModel(0, true),
                new GarrotiaKnobViewModel(1, true),
                new GarrotiaKnobViewModel(2, true),
                new GarrotiaKnobViewModel(3, true),
                new GarrotiaKnobViewModel(4, true),
                new GarrotiaKnobViewModel(5, true)
            };

            
            TopRowButtons = new ObservableCollection<GarrotiaButtonViewModel>
            {

                new GarrotiaButtonViewModel(0),
                new GarrotiaButtonViewModel(1),
                new GarrotiaButtonViewModel(2),
                new GarrotiaButtonViewModel(3),
                new GarrotiaButtonViewModel(4),
                new GarrotiaButtonViewModel(5)
            };

            BottomRowButtons = new ObservableCollection<GarrotiaButtonViewModel>
            {

                new GarrotiaButtonViewModel(6),
                new GarrotiaButtonViewModel(7),
                new GarrotiaButtonViewModel(8),
                new GarrotiaButtonViewModel(9),
                new GarrotiaButtonViewModel(10),
                new GarrotiaButtonViewModel(11)
            };

            BottomRowKnobs = new ObservableCollection<GarrotiaKnobViewModel>
            {
                new GarrotiaKnobViewModel(6, true),
                new GarrotiaKnobViewModel(7, true),
                new GarrotiaKnobViewModel(8, true),
                new GarrotiaKnobViewModel(9, true),
                new GarrotiaKnobViewModel(10, true),
                new GarrotiaKnobViewModel(11, true)
            };

            // Runs last because SetPage writes to or hides controls in all four collections, which
            // must already exist.
            SetPage();
        }

        /// <summary>
        /// Knob mappings are placed at their device index as it is, while button mappings first
        /// have NumberOfKnobs subtracted. Mappings of another control type, or with an index
        /// outside the range, are skipped and leave their slot to be hidden.
        /// </summary>
        public void SetPage()
        {

            PageName = _page.PageName;

            // One flag per slot records which controls got a mapping; every slot still false after
            // both loops is hidden.
            bool[] isFilledKnob = new bool[GarrotiaDeviceInfo.NumberOfKnobs];
            bool[] isFilledButton = new bool[GarrotiaDeviceInfo.NumberOfSoftButtons];

            var mappings = _page.ParameterMappings.ToList();

            if(mappings == null)
            {
                return;
            }

            List<ParameterMapping> knobMappings = mappings.FindAll(p => p.ControlType == ControlType.Knob);

            foreach (var mapping in knobMappings)
            {

                var index = mapping.DeviceIndex;

                if (index >= 0 && index < GarrotiaDeviceInfo.NumberOfKnobs)
                {

                    SetKnobParameter(index, mapping);

                    isFilledKnob[index] = true;

                }

            }


            var buttonMappings = mappings.FindAll(p => p.ControlType == ControlType.Button);

            foreach (var mapping in buttonMappings)
            {

                // For example, if NumberOfKnobs is 12, device index 14 gives button 2 in the top
                // row, and 20 gives button 8, which is BottomRowButtons[2].
                var index = mapping.DeviceIndex - GarrotiaDeviceInfo.NumberOfKnobs;

                if (index >= 0 && index < GarrotiaDeviceInfo.NumberOfSoftButtons)
                {

                    SetButtonParameter(index, mapping);

                    isFilledButton[index] = true;

                }




            }

            // HideKnob only reaches indices 0 to 11, so any flag past the twelve collection slots
            // changes nothing.
            for (int i = 0; i < isFilledKnob.Length; i++)
            {
                if (!isFilledKnob[i])
                {
                    HideKnob(i);
                }
            }


            for (int i = 0; i < isFilledButton.Length; i++)
            {
                if (!isFilledButton[i])
                {
                    HideButton(i);
                }
            }

        }

        /// <summary>
        /// Returns mappings in the order top knobs, bottom knobs, top buttons, bottom buttons. A
        /// control without its own mapping adds nothing, even if the page still has a mapping at
        /// its index, and page mapping objects may be changed in place along the way.
        /// </summary>
        public List<IParameterMapping> GetParameterMappingsOnPage()
        {
            var list = new List<IParameterMapping>();

            for (int i = 0; i < TopRowKnobs.Count; i++)
            {
                var knob = TopRowKnobs[i];

                // Takes the first page mapping at this device index whatever its control type;
                // null when there is none, which the helper treats as a reason to build a new
                // mapping.
                var mapping = _page.ParameterMappings.Where(p => p.DeviceIndex == i).Cast<IParameterMapping>().FirstOrDefault();

                mapping = UpdateParameterFromKnob(knob, mapping);

                if (mapping != null)
                {

                    list.Add(mapping);
                }
            }

            for (int i = 0; i < BottomRowKnobs.Count; i++)
            {
                var knob = BottomRowKnobs[i];

                // Bottom-row knob i is looked up at device index 6 + i, so this row covers 6 to
                // 11.
                var mapping = _page.ParameterMappings.Where(p => p.DeviceIndex == 6 + i).Cast<IParameterMapping>().FirstOrDefault();

                mapping = UpdateParameterFromKnob(knob, mapping);

                if (mapping != null)
                {

                    list.Add(mapping);
                }
            }



            for (int i = 0; i < TopRowButtons.Count; i++)
            {
                var button = TopRowButtons[i];

                // Top-row button i comes after all knobs, at NumberOfKnobs + i.
                var mapping = _page.ParameterMappings.Where(p => p.DeviceIndex == GarrotiaDeviceInfo.NumberOfKnobs + i).Cast<IParameterMapping>().FirstOrDefault();

                mapping = UpdateParameterFromButton(button, mapping);

                if (mapping != null)
                {

                    list.Add(mapping);
                }
            }

            for (int i = 0; i < BottomRowButtons.Count; i++)
            {
                var button = BottomRowButtons[i];

                // Bottom-row button i is looked up at 18 + i, which equals NumberOfKnobs + 6 + i
                // only when NumberOfKnobs is 12.
                var mapping = _page.ParameterMappings.Where(p => p.DeviceIndex == 18 + i ).Cast<IParameterMapping>().FirstOrDefault();

                mapping = UpdateParameterFromButton(button, mapping);

                if (mapping != null)
                {

                    list.Add(mapping);
                }
            }

            return list;

        }

        public ProfilePage GetPage()
        {

            return _page;

        }


        /// <summary>
        /// Returns null when the knob has no mapping, or when a rebuild finds no parameter or gets
        /// no mapping. If the page mapping exists and names knob.TrueParameterName, it is returned
        /// untouched. Otherwise a new mapping is built and either returned as is, when there is no
        /// page mapping, or copied into the page mapping so the page keeps the same object. For
        /// example, a page mapping for Cutoff paired with a knob whose TrueParameterName is Drive
        /// is rebuilt and copied into the page's object.
        /// </summary>
        IParameterMapping UpdateParameterFromKnob(GarrotiaKnobViewModel knob, IParameterMapping parameterMapping)
        {
            var knobMapping = knob.GetParameterMapping();

            if(knobMapping == null)
            {

                return null;
            }

            // Matching is by name against TrueParameterName, while the lookup below uses the Id of
            // the knob's own mapping parameter.
            if(parameterMapping == null || parameterMapping.Parameter.Name != knob.TrueParameterName)
            {
                var param = _Parameters.Where(p => p.Id == knobMapping.Parameter.Id).FirstOrDefault();

                if(param == null)
                {

                    return null;

                }

                var mapping = Infrastructure.Services.PluginScanParserService.CreateMappingFromParameter(param, _plugin, ControlType.Knob);


                if(mapping == null)
                {

                    return null;
                }

                // The index comes from the knob itself, not from the page mapping being replaced.
                mapping.DeviceIndex = knob.GetDeviceIndex();
                mapping.ControlType = ControlType.Knob;
                // The behaviour chosen on the knob (polarity, wrapping) is kept.
                mapping.ControlBehaviorType = knobMapping.ControlBehaviorType;



                if(parameterMapping == null)
                {
                    parameterMapping = mapping;
                } else
                {
                    parameterMapping.CopyFrom(mapping);
                }
            }

            return parameterMapping;

        }

        /// <summary>
        /// Same flow as the knob version, but a rebuilt button mapping always gets the +12 index
        /// offset and 2 steps, and Suspto unless a button behaviour was chosen. When nothing needs
        /// rebuilding, the button's own mapping is returned instead of the page's.
        /// </summary>
        IParameterMapping UpdateParameterFromButton(GarrotiaButtonViewModel button, IParameterMapping parameterMapping)
        {
            var buttonMapping = button.GetParameterMapping();

            if (buttonMapping == null)
            {

                return null;
            }

            // A null page mapping or a name that differs from TrueParameterName forces a rebuild;
            // otherwise only the button's own mapping has to be non-null.
            if (parameterMapping == null || parameterMapping.Parameter.Name != button.TrueParameterName)
            {
                // Unlike the knob version, the parameter is found by TrueParameterName rather than
                // by Id, so the first parameter with that name is used.
                var param = _Parameters.Where(p => p.Name == button.TrueParameterName).FirstOrDefault();

                if (param == null)
                {

                    return null;

                }

                var mapping = Infrastructure.Services.PluginScanParserService.CreateMappingFromParameter(param, _plugin, ControlType.Button);


                if (mapping == null)
                {

                    return null;
                }

                mapping.DeviceIndex = button.GetDeviceIndex() + GarrotiaDeviceInfo.NumberOfKnobs;
                mapping.ControlType = ControlType.Button;
                // A behaviour chosen on the button (On/Off, Tap, A/B) is kept; otherwise Suspto.
                mapping.ControlBehaviorType = buttonMapping.ControlBehaviorType is ControlBehaviorType.Toggle or ControlBehaviorType.Momentary or ControlBehaviorType.ABToggle
                    ? buttonMapping.ControlBehaviorType : ControlBehaviorType.Suspto;
                mapping.Steps = 2;


                if (parameterMapping == null)
                {
                    parameterMapping = mapping;
                }
                else
                {
                    parameterMapping.CopyFrom(mapping);
                }

                return parameterMapping;
            }

            return buttonMapping;

        }


        /// <summary>
        /// Indices 0 to 5 go to the top row, and 6 to 11 go to the bottom row at index minus six;
        /// any other index is ignored without error.
        /// </summary>
        public void SetKnobParameter(int index, IParameterMapping parameterMapping)
        {
            if (index >= 0 && index < TopRowKnobs.Count)

                TopRowKnobs[index].SetParameterMapping(parameterMapping);

            else if (index >= TopRowKnobs.Count && index < TopRowKnobs.Count + BottomRowKnobs.Count)

                BottomRowKnobs[index - TopRowKnobs.Count].SetParameterMapping(parameterMapping);
        }

        /// <summary>
        /// Takes a button index, not a device index, so callers must remove the NumberOfKnobs
        /// offset first, as SetPage does.
        /// </summary>
        public void SetButtonParameter(int index, IParameterMapping parameterMapping)
        {
            if (index >= 0 && index < TopRowButtons.Count)

                TopRowButtons[index].SetParameterMapping(parameterMapping);

            else if (index >= TopRowButtons.Count && index < TopRowButtons.Count + BottomRowButtons.Count)
                BottomRowButtons[index - TopRowButtons.Count].SetParameterMapping(parameterMapping);
        }

        /// <summary>
        /// Uses the same 0 to 11 button numbering as SetButtonParameter; out-of-range indices do
        /// nothing.
        /// </summary>
        public void HideButton(int index)
        {
            if (index >= 0 && index < TopRowButtons.Count)

                TopRowButtons[index].HideButton();

            else if (index >= TopRowButtons.Count && index < TopRowButtons.Count + BottomRowButtons.Count)
                BottomRowButtons[index - TopRowButtons.Count].HideButton();
        }

        /// <summary>
        /// Uses the same 0 to 11 knob numbering as SetKnobParameter; out-of-range indices do
        /// nothing.
        /// </summary>
        public void HideKnob(int index)
        {
            if (index >= 0 && index < TopRowKnobs.Count)

                TopRowKnobs[index].HideKnob();

            else if (index >= TopRowKnobs.Count && index < TopRowKnobs.Count + BottomRowKnobs.Count)

                BottomRowKnobs[index - TopRowKnobs.Count].HideKnob();

        }


        public void SetSelectedParameter(IParameterViewModelBase parameterVM)
        {

            // Assigning the generated property rather than the field raises the change
            // notification that bindings listen for.
            SelectedParameterVM = parameterVM;

           
        }

        public void ParameterSelected(bool selected)
        {
            // Sends this view model as sender and the flag as argument to every subscriber.
            ParameterSelectedEvent.Invoke(this, selected);
        }

        /// <summary>
        /// Gives the mapping of the control last passed to SetSelectedParameter, or null when none
        /// is selected.
        /// </summary>
        public IParameterMapping GetSelectedParameterMapping()
        {

            if(selectedParameterVM == null)
            {
                return null;
            }

            return selectedParameterVM.GetParameterMapping();
        }

    }
}
