/*
 * Avalonia window that loads its markup layout and closes itself when its routed-event handler
 * fires.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NODE.Desktop.Views
{
    public partial class AlreadyRunningWindow : Window
    {
        public AlreadyRunningWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes this window on any routed event raised to this handler.
        /// </summary>
        private void CloseWindow(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
