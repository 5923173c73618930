/*
 * Code-behind for the settings view; it rejects typed text that isn't digits.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace SimSwitch.App.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The input is accepted only if every character is a digit, so "42" passes while "-"
            // or "." is dropped.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^\d+$");
        }
    }
}
