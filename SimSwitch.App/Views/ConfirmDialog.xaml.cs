/*
 * A modal confirm/cancel window. The constructor fills in the title and message, and when the
 * action is not destructive it swaps the header and confirm-button colours to the blue accent
 * brushes. The confirm button's label and background live inside its control template, so they are
 * set only once that button has loaded. Show builds the dialog, picks an owner, blocks in
 * ShowDialog, and returns Confirmed. Confirmed stays false unless the confirm button closed the
 * window.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;

namespace SimSwitch.App.Views
{
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// This starts false and only ConfirmBtn_Click sets it to true, so closing by the title bar
        /// or Escape counts as cancel.
        /// </summary>
        public bool Confirmed { get; private set; }

        public ConfirmDialog(string title, string message, string confirmText = "Delete", bool isDestructive = true)
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;

            if (!isDestructive)
            {
                HeaderIconBorder.Background = (Brush)FindResource("AccentBlueSubtleBrush");
                HeaderIcon.Foreground = (Brush)FindResource("AccentBlueBrush");
            }

            // The template's named parts can only be found after the template is applied, so this
            // lookup waits for Loaded. If a part is missing, the template's default text and
            // colour stay as they are.
            ConfirmBtn.Loaded += (_, _) =>
            {
                var btnText = ConfirmBtn.Template.FindName("BtnText", ConfirmBtn) as TextBlock;
                if (btnText != null)
                    btnText.Text = confirmText;

                if (!isDestructive)
                {
                    var bd = ConfirmBtn.Template.FindName("Bd", ConfirmBtn) as Border;
                    if (bd != null)
                    {
                        bd.SetResourceReference(Border.BackgroundProperty, "AccentBlueBrush");
                        // These entries in the button's own resources shadow the app-level
                        // LogFailure keys for this button only. Any dynamic references to those
                        // keys inside its template then resolve to the blue variants.
                        ConfirmBtn.Resources["LogFailureBrush"] = FindResource("AccentBlueBrush");
                        ConfirmBtn.Resources["LogFailureHoverBrush"] = FindResource("AccentBlueHoverBrush");
                        ConfirmBtn.Resources["LogFailurePressedBrush"] = FindResource("AccentBluePressedBrush");
                    }
                }
            };
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            Close();
        }

        public static bool Show(string title, string message, string confirmText = "Delete",
            Window? owner = null, bool isDestructive = true)
        {
            var dlg = new ConfirmDialog(title, message, confirmText, isDestructive);

            // The owner comes from the explicit argument first, then from the main window once it
            // has loaded, because a window that was never shown can't be an owner. Otherwise the
            // dialog has no owner.
            if (owner != null)
                dlg.Owner = owner;
            else if (WpfApplication.Current.MainWindow?.IsLoaded == true)
                dlg.Owner = WpfApplication.Current.MainWindow;

            // ShowDialog blocks until one of the click handlers calls Close.
            dlg.ShowDialog();
            return dlg.Confirmed;
        }
    }
}
