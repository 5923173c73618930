/*
 * Code-behind for a small draggable widget window whose profile dots, status icon and animations
 * follow a WidgetViewModel. Window_Loaded restores the saved position from ConfigManager and
 * subscribes to the view model's PropertyChanged and to visibility changes. Property changes are
 * marshalled onto the dispatcher and routed to the dot, status and switching updates. The spinner
 * and pulse storyboards and the pulsing border are shared state: each Start method creates them
 * and each Stop method clears them. Closing hides the window unless ForceClose is set, and the
 * position is saved on drag end, hide and close.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SimSwitch.App.Helpers;
using SimSwitch.App.ViewModels;
using SimSwitch.Core.Configuration;
using SimSwitch.Core.Models;
using MaterialDesignThemes.Wpf;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using ItemsControl = System.Windows.Controls.ItemsControl;

namespace SimSwitch.App.Views;

public partial class WidgetWindow : Window
{
    /// <summary>
    /// Non-null while the spinner runs; StartSpinner checks it to avoid starting a second rotation.
    /// </summary>
    private Storyboard? _spinnerStoryboard;
    private Storyboard? _pulseStoryboard;
    /// <summary>
    /// Kept so StopPulse can reset the background of the exact border it animated.
    /// </summary>
    private Border? _pulsingBorder;

    public WidgetWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When false, OnClosing cancels the close and only hides the window; set it to true before
    /// Close to really close the window.
    /// </summary>
    public bool ForceClose { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Removing the handlers means the view model's event no longer references this window
        // after it closes.
        if (ForceClose)
        {
            // Detach ViewModel event handlers to ensure proper GC
            if (DataContext is WidgetViewModel viewModel)
            {
                viewModel.PropertyChanged -= Vm_PropertyChanged;
            }
            IsVisibleChanged -= Widget_IsVisibleChanged;

            // Before Loaded, Left and Top have not yet been restored from the settings, so saving
            // them then would overwrite the stored position.
            if (IsLoaded)
            {
                SavePosition();
            }
            return;
        }

        // Instead of closing, hide to tray
        e.Cancel = true;
        // Cancelling keeps the window instance alive so it can be shown again later.
        Hide();
        SavePosition();
    }

    // ==================== Event Handlers ====================

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove returns only when the mouse button is released, so SavePosition records
            // where the window was dropped.
            DragMove();
            SavePosition();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        SavePosition();
        
        // Besides hiding, the close button stores ShowWidget = false in the settings and saves
        // them right away.
        var config = App.Services.GetRequiredService<ConfigManager>();
        config.Settings.ShowWidget = false;
        config.Save();
    }

    private void Window_LocationChanged(object sender, EventArgs e)
    {
        // No-op: SavePosition is only called on drag end / close / hide.
        // Saving on every LocationChanged event causes excessive disk I/O.
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var config = App.Services.GetRequiredService<ConfigManager>();
        Left = config.Settings.WidgetX;
        Top = config.Settings.WidgetY;
        // Saved coordinates can lie outside every current monitor, so they are checked right after
        // being applied.
        EnsureOnScreen();

        // Subscribe to ViewModel changes
        if (DataContext is WidgetViewModel viewModel)
        {
            // Paired with the removal in OnClosing; UpdateActiveDots runs once here so the dots
            // are right before any change arrives.
            viewModel.PropertyChanged += Vm_PropertyChanged;
            UpdateActiveDots();
        }

        // Handle visibility changes to re-trigger background image loading
        IsVisibleChanged += Widget_IsVisibleChanged;
    }

    /// <summary>
    /// PropertyChanged may be raised off the UI thread, so all work is queued on the dispatcher.
    /// Dot updates are queued a second time at Loaded priority so that item containers for a
    /// changed profile list exist before the dots are searched.
    /// </summary>
    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Handle property changes on UI thread
        Dispatcher.BeginInvoke(() =>
        {
            if (DataContext is not WidgetViewModel viewModel) return;

            switch (args.PropertyName)
            {
                case nameof(WidgetViewModel.ActiveProfileId):
                case nameof(WidgetViewModel.WidgetProfiles):
                    Dispatcher.BeginInvoke(UpdateActiveDots, DispatcherPriority.Loaded);
                    return;
                case nameof(WidgetViewModel.ShowStatus):
                    UpdateStatusVisibility(viewModel);
                    break;
                case nameof(WidgetViewModel.IsSwitching):
                    UpdateSwitchingState(viewModel);
                    break;
            }
        });
    }

    private void Widget_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Only the change to visible matters; hiding needs no work here.
        if (args.NewValue is bool visible && visible)
        {
            // Re-trigger RefreshProfiles to reload background images
            // (needed because VisualBrush rendering may not work when window was hidden)
            if (DataContext is WidgetViewModel wvm)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    wvm.RefreshProfiles();
                    EnsureOnScreen();
                    // Update active profile indicator dots
                    UpdateActiveDots();
                });
            }
        }
    }

    // ==================== Animations ====================

    private void UpdateStatusVisibility(WidgetViewModel vm)
    {
        // The spinner runs only when the status is shown and a switch is in progress. Hiding the
        // status also stops the pulse, but showing it does not restart the pulse.
        StatusBorder.Visibility = vm.ShowStatus ? Visibility.Visible : Visibility.Collapsed;
        
        // Start/stop animations based on visibility
        if (vm.ShowStatus && vm.IsSwitching)
        {
            StartSpinner();
        }
        else
        {
            StopSpinner();
        }
        
        if (!vm.ShowStatus)
        {
            StopPulse();
        }
    }

    private void UpdateSwitchingState(WidgetViewModel vm)
    {
        if (vm.IsSwitching)
        {
            // The theme colour is read through FindResource, which throws if the key is missing.
            StatusIcon.Kind = PackIconKind.LoadingCircle;
            // Use theme-aware orange for visibility on both themes
            StatusIcon.Foreground = new SolidColorBrush((Color)FindResource("WidgetSwitchingOrangeColor"));
            StartSpinner();
            
            StartPulseOnSwitchingProfile(vm.SwitchingProfileId);
        }
        else
        {
            StopSpinner();
            StopPulse();

            // The outcome is taken from the first character of StatusText: a check mark gives the
            // green success icon and a cross gives the red failure icon. Any other text leaves the
            // icon with its previous kind and colour.
            if (vm.StatusText.StartsWith("✓"))
            {
                StatusIcon.Kind = PackIconKind.CheckCircle;
                StatusIcon.Foreground = new SolidColorBrush((Color)FindResource("WidgetSuccessGreenColor"));
            }
            else if (vm.StatusText.StartsWith("✗"))
            {
                StatusIcon.Kind = PackIconKind.AlertCircle;
                StatusIcon.Foreground = new SolidColorBrush((Color)FindResource("WidgetFailureRedColor"));
            }
        }
    }

    private void StartSpinner()
    {
        // Starting again would create a second storyboard and reset the angle to 0, which would
        // make the icon jump.
        if (_spinnerStoryboard != null) return; // Already running — don't recreate
        
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(1.2),
            RepeatBehavior = RepeatBehavior.Forever
        };
        
        _spinnerStoryboard = new Storyboard();
        _spinnerStoryboard.Children.Add(animation);
        
        Storyboard.SetTarget(animation, StatusIcon);
        // This path resolves only when StatusIcon's RenderTransform is a RotateTransform; 360
        // degrees every 1.2 s is 300 degrees per second.
        Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        
        _spinnerStoryboard.Begin();
    }

    /// <summary>
    /// Stops all running animations (spinner and pulse).
    /// </summary>
    public void StopAllAnimations()
    {
        StopSpinner();
        StopPulse();
    }

    private void StopSpinner()
    {
        _spinnerStoryboard?.Stop();
        // Clearing the field lets the next StartSpinner build a fresh storyboard.
        _spinnerStoryboard = null;
        // Don't reset rotation angle - keep it at current position for seamless transition
    }

    private void StartPulseOnSwitchingProfile(Guid? profileId)
    {
        // Find the profile button and pulse its background
        if (profileId == null) return;
        
        // The first ItemsControl found in the visual tree is taken as the profile list; without
        // one, no pulse starts.
        var itemsControl = FindVisualChild<ItemsControl>(this);
        if (itemsControl == null) return;

        for (int i = 0; i < itemsControl.Items.Count; i++)
        {
            // ContainerFromIndex returns null for items whose containers have not been generated,
            // so those items are skipped.
            if (itemsControl.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container) continue;
            if (itemsControl.Items[i] is not Profile profile || profile.Id != profileId) continue;

            var button = FindVisualChild<Button>(container);
            if (button == null) continue;

            // Find the Border inside the button template
            _pulsingBorder = FindVisualChildByName<Border>(button, "Bd");
            // The field is assigned before the check, so a button without a "Bd" border leaves it
            // null and the search continues with the next item.
            if (_pulsingBorder == null) continue;

            // 600 ms each way with AutoReverse makes one full pulse 1.2 s, the same period as the
            // spinner.
            var pulseAnimation = new ColorAnimation
            {
                From = (Color)FindResource("WidgetPulseFromColor"),
                To = (Color)FindResource("WidgetPulseToColor"),
                Duration = TimeSpan.FromMilliseconds(600),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            _pulseStoryboard = new Storyboard();
            _pulseStoryboard.Children.Add(pulseAnimation);
            
            Storyboard.SetTarget(pulseAnimation, _pulsingBorder);
            Storyboard.SetTargetProperty(pulseAnimation, new PropertyPath("(Border.Background).(SolidColorBrush.Color)"));
            
            // Start pulse from the start color
            _pulsingBorder.Background = new SolidColorBrush((Color)FindResource("WidgetPulseFromColor"));
            _pulseStoryboard.Begin();
            // Only the first matching profile is pulsed.
            break;
        }
    }

    private void StopPulse()
    {
        _pulseStoryboard?.Stop();
        _pulseStoryboard = null;
        
        // Reset the background color
        if (_pulsingBorder != null)
        {
            // The border is reset to the pulse start colour, not to whatever brush the template
            // had before the pulse.
            _pulsingBorder.Background = new SolidColorBrush((Color)FindResource("WidgetPulseFromColor"));
            _pulsingBorder = null;
        }
    }

    // ==================== Position & Lifecycle ====================

    private void EnsureOnScreen()
    {
        // Before the first layout, ActualWidth and ActualHeight are 0, so fixed sizes of 200 by 80
        // stand in for the check.
        var width = ActualWidth > 0 ? ActualWidth : 200;
        var height = ActualHeight > 0 ? ActualHeight : 80;
        var windowRect = new Rect(Left, Top, width, height);

        // If MonitorBoundsHelper reports the rectangle as visible on a monitor, the position is
        // kept; otherwise the window is centred on the primary monitor.
        if (MonitorBoundsHelper.IsVisibleOnAnyMonitor(windowRect, 32))
            return;

        var centered = MonitorBoundsHelper.CenterOnPrimary(width, height);
        Left = centered.X;
        Top = centered.Y;
    }

    private void SavePosition()
    {
        var config = App.Services.GetRequiredService<ConfigManager>();

        // Left or Top can be NaN when the window was never positioned; such a value is skipped so
        // the stored coordinate stays, yet Save still runs.
        if (!double.IsInfinity(Left) && !double.IsNaN(Left))
            config.Settings.WidgetX = Left;

        if (!double.IsInfinity(Top) && !double.IsNaN(Top))
            config.Settings.WidgetY = Top;

        config.Save();
    }
    
    /// <summary>
    /// Each profile's StatusDot uses the active brush when its Id equals ActiveProfileId and the
    /// inactive brush otherwise. Items without a generated container are skipped and get updated on
    /// a later call.
    /// </summary>
    private void UpdateActiveDots()
    {
        if (DataContext is not WidgetViewModel viewModel) return;
        
        // Get brushes from window-level resources
        var activeBrush = (SolidColorBrush)FindResource("WidgetDotActiveBrush");
        var inactiveBrush = (SolidColorBrush)FindResource("WidgetDotInactiveBrush");
        
        // Find the items control
        var itemsControl = FindVisualChild<ItemsControl>(this);
        if (itemsControl == null) return;
        
        // Update each item's dot
        for (var i = 0; i < itemsControl.Items.Count; i++)
        {
            // Get the container (ContentPresenter) for this item
            if (itemsControl.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container) continue;
            if (itemsControl.Items[i] is not Profile profile) continue;
            
            // Find the StatusDot ellipse by name
            var dot = FindVisualChildByName<Ellipse>(container, "StatusDot");
            if (dot != null)
            {
                dot.Fill = profile.Id == viewModel.ActiveProfileId ? activeBrush : inactiveBrush;
            }
        }
    }
    
    /// <summary>
    /// Depth-first, pre-order search that matches on both type and Name; it returns the first match
    /// found or null.
    /// </summary>
    private static T? FindVisualChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T element && element.Name == name)
                return element;
            
            var result = FindVisualChildByName<T>(child, name);
            if (result != null)
                return result;
        }
        return null;
    }

    /// <summary>Depth-first search that returns the first descendant of type <typeparamref name="T"/>.</summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // A matching child is returned before its own descendants are searched, so the match
        // closest to the top on the leftmost branch wins.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T element)
                return element;

            var result = FindVisualChild<T>(child);
            if (result != null)
                return result;
        }
        return null;
    }
}

/// <summary>
/// Converts a boolean to its inverse for XAML binding.
/// Used in WidgetWindow.xaml to hide the ItemsControl during initialization,
/// allowing pre-rendered background images to show without a flash of labels.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Input that is not a bool, including null, gives true; for example false gives true and true
    /// gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Convert(x) = !x: converts bool to its inverse
        return value is bool b ? !b : true;
    }

    /// <summary>
    /// Input that is not a bool gives false here, unlike Convert, which gives true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // ConvertBack(x) = !x: same inversion for two-way bindings (if ever used)
        return value is bool b ? !b : false;
    }
}
