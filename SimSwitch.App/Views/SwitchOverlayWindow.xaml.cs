/*
 * A transient overlay window that can close itself after a delay, 1500 ms by default.
 */
using System.Threading.Tasks;
using System.Windows;

namespace SimSwitch.App.Views
{
    public partial class SwitchOverlayWindow : Window
    {
        public SwitchOverlayWindow()
        {
            InitializeComponent();
        }

        public async Task CloseAfterDelayAsync(int delayMs = 1500)
        {
            await Task.Delay(delayMs);
            // Close goes through the window's Dispatcher so it runs on the UI thread that owns the
            // window.
            await Dispatcher.InvokeAsync(Close);
        }
    }
}
