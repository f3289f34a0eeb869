using NODE.Core.Models;
using NODE.Infrastructure.Interfaces;
using NODE.Infrastructure.Strategies;

namespace NODE.Infrastructure.Factories
{
    /// <summary>
    /// Hands out the plugin creation strategy for a device. The specific strategies are asked
    /// first; the default one applies to every device and so comes last.
    /// </summary>
    public class PluginCreationStrategyFactory
    {
        private readonly List<IPluginCreationStrategy> _strategies = new()
        {
            new AbletonPluginCreationStrategy(),
            new DefaultPluginCreationStrategy(),
        };

        public IPluginCreationStrategy GetStrategy(DeviceInfo deviceInfo)
        {
            return _strategies.First(strategy => strategy.AppliesTo(deviceInfo));
        }

        /// <summary>
        /// Asks the plugin's strategy, with the plugin described as the DAW device it came from.
        /// </summary>
        public bool HasEnforcedStructure(Plugin plugin)
        {
            var deviceInfo = new DeviceInfo
            {
                Name = plugin.Name,
                Vendor = plugin.Vendor,
                Version = plugin.Version,
                Format = plugin.Format,
            };
            return GetStrategy(deviceInfo).HasEnforcedStructure(deviceInfo);
        }
    }
}
