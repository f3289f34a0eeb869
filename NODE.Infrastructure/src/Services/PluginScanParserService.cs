/*
 * Builds the control mapping for one plugin parameter. CreateMappingFromParameter copies the
 * parameter into a new ParameterMapping and returns it unchanged when the parameter is not
 * automatable. Otherwise it applies vendor-specific overrides, then picks a behaviour type from
 * the resulting control type, the parameter name and the step count. The override has to run
 * first, because it can change the control type that the later checks read. Everything is static
 * and no state is kept between calls.
 */
using NODE.Core.Entities;
using NODE.Core.Models;
using NODE.Core.Enums;
using System.Text.RegularExpressions;

namespace NODE.Infrastructure.Services
{
    public static class PluginScanParserService
    {
        public static ParameterMapping CreateMappingFromParameter(Parameter parameter, Plugin? plugin, ControlType controlType)
        {   
            var parameterMapping = new ParameterMapping
            {
                Parameter = parameter,
                ParameterId = parameter.Id,
                ControlType = controlType,
                Steps = (ushort) (controlType == ControlType.Toggle ? 2 : parameter.Steps)
            };

            // Non-automatable parameters skip the overrides and keep whatever default behaviour
            // type the mapping starts with.
            if (!parameter.Automatable)
                return parameterMapping;

            OverrideParameterFromCustomRules(parameterMapping, plugin);

            if(parameterMapping.ControlType == ControlType.Toggle)
            {
                parameterMapping.ControlBehaviorType = ControlBehaviorType.Toggle;
            }
            
            // Add special case for pan
            if (parameterMapping.ControlType == ControlType.Knob)
            {
                // Whole-word match on the lowercased name, so "Pan" or "pan L" match while
                // "Panorama" or "Expand" do not.
                if (Regex.IsMatch(parameter.Name.ToLower(), @"\bpan\b"))
                {
                    parameterMapping.ControlBehaviorType = ControlBehaviorType.Pan;
                }
                else if (parameterMapping.Steps > 0 && parameterMapping.Steps <= GarrotiaDeviceInfo.MaxAllowedValuesForDiscreteControl)
                {
                    // A knob with 32 or fewer steps is treated as discrete; a step count of 0 is a
                    // continuous parameter and stays continuous.
                    parameterMapping.ControlBehaviorType = ControlBehaviorType.Discrete;
                }
            }

            return parameterMapping;
        }

        private static PluginFormat ParseFormatFromString(string formatString)
        {
            // "vst3" is checked first; any string holding "au" anywhere is read as an Audio Unit,
            // and anything else falls back to VST.
            if (formatString.ToLower().Contains("vst3"))
            {
                return PluginFormat.VST3;
            }
            else if (formatString.ToLower().Contains("au"))
            {
                return PluginFormat.AU;
            }
            return PluginFormat.VST;
        }

        private static void OverrideParameterFromCustomRules(ParameterMapping parameterMapping, Plugin? plugin)
        {
            if (plugin != null)
            {
                // Only AU builds from this one vendor are changed: any parameter whose name
                // contains "enabled" becomes a Trigger in place of the control type that was
                // passed in.
                if (plugin.Vendor == "Kilohearts" && plugin.Format == PluginFormat.AU)
                {
                    if (parameterMapping.Parameter.Name.ToLower().Contains("enabled"))
                    {
                        parameterMapping.ControlType = ControlType.Trigger;
                    }
                }
            }
            return;
        }
    }
}
