using NODE.Core.Enums;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Picks the registered service whose GetDawEnum matches. Unknown, Cubase and Ableton are
    /// mapped; any other DAW value yields null even if a matching service is registered.
    /// </summary>
    public class DawServiceFactory
    {
        private readonly IEnumerable<IDawService> _dawServices;

        public DawServiceFactory(IEnumerable<IDawService> dawServices)
        {
            _dawServices = dawServices;
        }

        public IDawService? GetService(DAW daw) => daw switch
        {
            DAW.Unknown => _dawServices.FirstOrDefault(s => s.GetDawEnum() == DAW.Unknown),
            DAW.CUBASE => _dawServices.FirstOrDefault(s => s.GetDawEnum() == DAW.CUBASE),
            DAW.ABLETONLIVE => _dawServices.FirstOrDefault(s => s.GetDawEnum() == DAW.ABLETONLIVE),
            _ => null
        };
    }
}
