/*
 * A modal window that closes when its button is clicked. Show uses the same owner rules as the
 * confirm dialog.
 */
using System.Windows;

namespace SimSwitch.App.Views
{
    public partial class WhatsNextDialog : Window
    {
        public WhatsNextDialog()
        {
            InitializeComponent();
        }

        private void GotIt_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public static void Show(Window? owner = null)
        {
            var dlg = new WhatsNextDialog();
            // The explicit owner wins; otherwise the main window is used, but only if it has
            // already loaded.
            if (owner != null)
                dlg.Owner = owner;
            else if (Application.Current.MainWindow?.IsLoaded == true)
                dlg.Owner = Application.Current.MainWindow;

            dlg.ShowDialog();
        }
    }
}
