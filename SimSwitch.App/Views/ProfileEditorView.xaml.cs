using SimSwitch.App.Services;
using SimSwitch.App.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace SimSwitch.App.Views
{
    public partial class ProfileEditorView
    {
        public ProfileEditorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Records a global hotkey while the box has focus and stores it only if it can also be
        /// parsed back.
        /// </summary>
        private void HotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Eat every key while recording so nothing types into the read-only box
            // or moves keyboard focus away before we see the combination.
            e.Handled = true;

            // Alt+letter reaches PreviewKeyDown as Key.System; the real key is in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Modifier presses alone aren't a complete hotkey yet.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                    or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            {
                return;
            }

            // Modifiers are read from the live keyboard state, not from the event, so they reflect
            // what is held when the non-modifier key arrives.
            var modifiers = Keyboard.Modifiers;
            // A hotkey needs Ctrl, Alt or Win; Shift alone is not enough.
            if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0)
            {
                return;
            }

            var hotkeyText = GlobalHotkeyService.FormatHotkey(modifiers, key);
            if (DataContext is ProfileEditorViewModel vm)
            {
                // Formatting succeeds for any key, but parsing rejects keys that have no usable
                // virtual key. Such a key leaves recording on and focus in place, so the user can
                // simply try again.
                if (!GlobalHotkeyService.TryParseHotkey(hotkeyText, out _, out var vk))
                {
                    vm.SaveError = $"\"{hotkeyText}\" can't be used as a global hotkey. Try a letter, digit or F-key.";
                    return;
                }

                vm.HotkeyText = hotkeyText;
                vm.IsRecordingHotkey = false;
            }

            // Dropping focus raises LostFocus, which also ends recording; it runs even when no
            // editor view model is bound.
            Keyboard.ClearFocus();
        }

        private void HotkeyTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProfileEditorViewModel vm)
            {
                // Recording follows focus, so tabbing or clicking away always stops it.
                vm.IsRecordingHotkey = true;
            }
        }

        private void HotkeyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProfileEditorViewModel vm)
            {
                vm.IsRecordingHotkey = false;
            }
        }
    }
}
