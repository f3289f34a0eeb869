/*
 * Holds the selected DAW service and raises DawChanged with the new value only when an assignment
 * changes which instance is held; assigning the same instance again raises nothing.
 */
using System.Runtime.CompilerServices;

namespace NODE.Infrastructure.Services
{
    public class DawStateService
    {
        private IDawService? _currentDaw;

        public event Action<IDawService?>? DawChanged;

        public IDawService? CurrentDaw
        {
            get => _currentDaw;
            set
            {
                if (_currentDaw != value)
                {
                    _currentDaw = value;
                    DawChanged?.Invoke(_currentDaw);
                }
            }
        }

        public void SetDaw(IDawService daw)
        {
            CurrentDaw = daw;
        }
    }
}
