namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Contract for checking which supported music software is installed; each check returns a
    /// plain yes or no for one product.
    /// </summary>
    public interface IDawDetectionService
    {
        /// <summary>
        /// Determines if Ableton Live is installed on the system
        /// </summary>
        /// <returns>True if Ableton Live is installed, otherwise false</returns>
        bool IsAbletonInstalled();

        /// <summary>
        /// Determines if Cubase is installed on the system
        /// </summary>
        /// <returns>True if Cubase is installed, otherwise false</returns>
        bool IsCubaseInstalled();
    }
}
