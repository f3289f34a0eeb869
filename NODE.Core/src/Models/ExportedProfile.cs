using NODE.Core.Enums;
using System.Collections.Generic;

namespace NODE.Core.Models
{
    /// <summary>
    /// Represents a single parameter mapping within an exported profile.
    /// </summary>
    public class ExportedParameterMapping
    {
        /// <summary>
        /// Describes how one device control drives one plugin parameter in an export.
        /// </summary>
        public int DeviceIndex { get; set; }
        public ControlType ControlType { get; set; }
        public ControlBehaviorType ControlBehaviorType { get; set; }
        public int Steps { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public int ParameterIndex { get; set; }
        public required string ParameterName { get; set; }
        /// <summary>
        /// Required init means an export cannot be built without the parameter name and unique id.
        /// </summary>
        public required string ParameterUniqueId { get; set; }
    }

    /// <summary>
    /// Represents a page within an exported profile, containing parameter mappings.
    /// </summary>
    public class ExportedProfilePage
    {
        public required string PageName { get; set; }
        /// <summary>
        /// Pages start with an empty mapping list, so an empty page still serializes its list.
        /// </summary>
        public List<ExportedParameterMapping> ParameterMappings { get; set; } = new();
    }

    /// <summary>
    /// Represents the complete exported profile containing plugin information,
    /// profile metadata, and all pages with their parameter mappings.
    /// </summary>
    public class ExportedProfile
    {
        // Plugin information
        public required string PluginName { get; set; }
        /// <summary>
        /// Plugin identity fields must be set when the profile is created.
        /// </summary>
        public required string PluginVendor { get; set; }
        public required string PluginVersion { get; set; }
        public PluginFormat PluginFormat { get; set; }
        
        // Profile information
        public required string ProfileName { get; set; }
        /// <summary>
        /// Profile type defaults to the enum's zero value when not set.
        /// </summary>
        public ProfileType ProfileType { get; set; }
        
        // Pages and their parameter mappings
        public List<ExportedProfilePage> Pages { get; set; } = new();
    }
}
