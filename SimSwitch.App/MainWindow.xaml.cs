/*
 * Code-behind for the main shell window: it wires the window to the app's services, the tray icon
 * and the floating widget window. On load it restores the saved geometry and may show a modal
 * welcome overlay. It then sets up hotkeys, the tray profile menu, the widget, tray minimizing,
 * game detection and an optional startup or command-line profile switch. Update checks run at load
 * and every ten minutes, feeding the dashboard, settings and a one-time tray balloon. Closing
 * either hides the window to the tray or, when _forceClose is set or tray mode is off, disposes
 * the timer, hotkeys, widget and tray icon before shutting the application down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SimSwitch.App.Helpers;
using SimSwitch.App.Services;
using SimSwitch.App.ViewModels;
using SimSwitch.App.Views;
using SimSwitch.Core.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace SimSwitch.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// When true, Window_Closing lets the close go ahead instead of cancelling it and hiding to the
    /// tray; set just before every real shutdown path.
    /// </summary>
    private bool _forceClose;
    private WidgetWindow? _widgetWindow;
    /// <summary>
    /// Visibility recorded by HideWidgetForDisplayChange and read by ShowWidgetAfterDisplayChange;
    /// only the hide method writes it, and it starts false, so a re-show without a prior hide does
    /// nothing.
    /// </summary>
    private bool _widgetWasVisible;
    /// <summary>
    /// Periodic update-check timer; its callback runs on a thread-pool thread, which is why
    /// RunUpdateCheckAsync marshals its UI work through the dispatcher.
    /// </summary>
    private System.Threading.Timer? _updateCheckTimer;
    /// <summary>
    /// Guards against attaching OnGameDetected more than once; a second subscription would run the
    /// auto-switch twice per detection.
    /// </summary>
    private bool _gameDetectionSubscribed;
    /// <summary>
    /// Last version a tray balloon was shown for in this session, so repeated timer checks finding
    /// the same release stay silent.
    /// </summary>
    private string? _notifiedUpdateVersion;

    public MainWindow()
    {
        InitializeComponent();

        // Defer native titlebar changes until the HWND exists.
        SourceInitialized += (_, _) => DarkTitleBarHelper.ApplyDarkTitleBar(this);

        Loaded += MainWindow_Loaded;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version != null
            ? $"v{version.Major}.{version.Minor}.{version.Build}"
            : "v1.0.0";
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Restore window position from settings
        RestoreWindowPosition();

        // Show welcome overlay on first launch
        var onboarding = App.Services.GetRequiredService<OnboardingService>();
        if (onboarding.ShouldShowWelcome)
        {
            // ShowDialog inside blocks this handler, so hotkeys, tray menu, widget and startup
            // switching are only set up after the overlay closes.
            ShowWelcomeOverlay();
        }

        // Initialize global hotkey (switch/hide/mute shortcuts)
        var globalHotkey = App.Services.GetRequiredService<GlobalHotkeyService>();
        // Initialized before RefreshTrayProfileMenu, which registers the profile hotkeys through
        // this same service.
        globalHotkey.Initialize(this);

        // Populate tray menu with profile items
        RefreshTrayProfileMenu();

        // Create widget window (hidden by default)
        var widgetViewModel = App.Services.GetRequiredService<WidgetViewModel>();
        _widgetWindow = new WidgetWindow { DataContext = widgetViewModel };

        var config = App.Services.GetRequiredService<ConfigManager>();
        // The widget is created every time but shown only when the setting asks for it and at
        // least one profile is pinned to it.
        if (config.Settings.ShowWidget && widgetViewModel.WidgetProfiles.Count > 0)
        {
            _widgetWindow.Show();
            TrayWidgetToggle.Header = "Hide Widget";
        }

        // Start minimized to tray if configured or explicit tray switch launch
        if (config.Settings.StartMinimized || App.StartMinimizedOverride)
        {
            MinimizeToTray();
        }

        // Start game detection if enabled
        if (config.Settings.EnableGameDetection)
        {
            var gameDetection = App.Services.GetRequiredService<Core.Services.Interfaces.IGameDetectionService>();
            // Subscribing before Start means a game found right away still triggers the
            // auto-switch.
            EnsureGameDetectionSubscribed(gameDetection);
            gameDetection.Start();
        }

        // CLI --switch <profile>: take priority over StartupProfileId
        if (!string.IsNullOrEmpty(App.PendingSwitchProfile))
        {
            // The else-if means a command-line switch replaces the configured startup profile
            // rather than running after it.
            _ = SafeStartupAsync(() => ApplySwitchProfileAsync(App.PendingSwitchProfile!));
        }
        else if (config.Settings.StartupProfileId.HasValue)
        {
            _ = SafeStartupAsync(() => ApplyStartupProfileAsync(config.Settings.StartupProfileId.Value));
        }

        // Immediate check at load; the timer below first fires after ten minutes and then every
        // ten minutes.
        _ = RunUpdateCheckAsync();

        // Keep the dashboard's update banner in step with reality for long-running
        // sessions; a new release published mid-session should surface without a
        // manual check or restart.
        _updateCheckTimer = new System.Threading.Timer(
            _ => _ = RunUpdateCheckAsync(),
            null,
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(10));
    }

    /// <summary>
    /// Runs the release check off the UI thread, then applies the result
    /// on the dispatcher.
    /// </summary>
    private async Task RunUpdateCheckAsync()
    {
        try
        {
            var updateService = App.Services.GetRequiredService<UpdateCheckService>();
            await updateService.CheckForUpdateAsync();

            // Invoke is needed because after the await this may be on a thread-pool thread, and
            // the view models and tray icon belong to the UI thread.
            Dispatcher.Invoke(() =>
            {
                App.Services.GetRequiredService<DashboardViewModel>().CheckForUpdate(updateService);
                // Keeps the Settings updater section accurate on any check.
                App.Services.GetRequiredService<SettingsViewModel>().RefreshUpdateStatus(updateService);
                NotifyUpdateOnce(updateService);
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Background update check failed");
        }
    }

    /// <summary>
    /// Posts a tray balloon for a newly discovered version, once per session. A
    /// dismissed version stays dismissed so the app never re-nags after "Skip this
    /// version".
    /// </summary>
    private void NotifyUpdateOnce(UpdateCheckService updateService)
    {
        var version = updateService.LatestVersionString;
        // Example: a check finds "2.1.0" and shows the balloon; later timer checks also find
        // "2.1.0" and return here, while a newer "2.2.0" would notify again.
        if (!updateService.UpdateAvailable
            || string.IsNullOrEmpty(version)
            || version == _notifiedUpdateVersion)
        {
            return;
        }

        var config = App.Services.GetRequiredService<ConfigManager>();
        // A version the user skipped returns before _notifiedUpdateVersion is set, so it is
        // checked against the setting on every run.
        if (config.Settings.DismissedUpdateVersion == version)
        {
            return;
        }

        // Recorded before the balloon is attempted, so a failed balloon is not retried for this
        // version.
        _notifiedUpdateVersion = version;
        try
        {
            TrayIcon.ShowNotification(
                "SimSwitch " + version + " is available",
                updateService.CanInstallUpdate
                    ? "Open SimSwitch and click Update now to install it."
                    : "Open SimSwitch to download it.");
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not show update notification");
        }
    }

    private void OnGameDetected(Profile profile)
    {
        // The switch runs on the UI dispatcher whatever thread raises the event, and the returned
        // operation is discarded, so errors must be handled inside.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var dashboardVm = App.Services.GetRequiredService<DashboardViewModel>();
                var cmd = dashboardVm.SwitchToProfileCommand;
                // If the command cannot execute (for example while another switch is running) the
                // detection is silently ignored.
                if (cmd.CanExecute(profile))
                {
                    Log.Information("Auto-switching to profile '{Name}' (game detected)", profile.Name);
                    await cmd.ExecuteAsync(profile);
                }
            }
            catch (Exception ex)
            {
                // Swallow errors here so a single failed switch can't tear down the whole UI.
                Log.Error(ex, "Auto-switch to profile '{Name}' failed", profile.Name);
            }
        });
    }

    public void EnsureGameDetectionSubscribed(Core.Services.Interfaces.IGameDetectionService gameDetection)
    {
        // Returns without subscribing when already subscribed, so callers can invoke it each time
        // detection is enabled.
        if (_gameDetectionSubscribed) return;
        gameDetection.GameDetected += OnGameDetected;
        _gameDetectionSubscribed = true;
    }

    public void RequestCliSwitch(string profileName)
    {
        // Fire-and-forget; SafeStartupAsync logs any failure instead of leaving it unobserved.
        _ = SafeStartupAsync(() => ApplySwitchProfileAsync(profileName));
    }

    private async Task ApplySwitchProfileAsync(string profileName)
    {
        var profileService = App.Services.GetRequiredService<Core.Services.Interfaces.IProfileService>();
        // Matching is case-insensitive and the first profile in service order wins when two share
        // a name.
        var match = profileService.GetAllProfiles().FirstOrDefault(
            p => p.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase));

        if (match == null)
        {
            Log.Warning("--switch profile '{Name}' not found", profileName);
            return;
        }

        Log.Information("CLI --switch to profile: {Name}", match.Name);
        var dashboardVm = App.Services.GetRequiredService<DashboardViewModel>();
        // Goes through RequestSwitchAsync, the same entry the tray menu items use, rather than the
        // command used for startup and game detection.
        await dashboardVm.RequestSwitchAsync(match);
    }
    private async Task ApplyStartupProfileAsync(Guid profileId)
    {
        var profileService = App.Services.GetRequiredService<Core.Services.Interfaces.IProfileService>();
        // Matched by Id, so a renamed profile still applies; a deleted one only logs a warning.
        var profile = profileService.GetAllProfiles().FirstOrDefault(p => p.Id == profileId);
        if (profile == null)
        {
            Log.Warning("Startup profile {Id} not found, skipping auto-switch", profileId);
            return;
        }

        Log.Information("Applying default profile on startup: {Name}", profile.Name);
        var dashboardVm = App.Services.GetRequiredService<DashboardViewModel>();
        var cmd = dashboardVm.SwitchToProfileCommand;
        if (cmd.CanExecute(profile))
        {
            await cmd.ExecuteAsync(profile);
        }
    }

    /// <summary>
    /// Wraps a fire-and-forget task so an exception is logged instead of being lost on the
    /// discarded task.
    /// </summary>
    private static async Task SafeStartupAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Startup profile switch failed");
        }
    }

    private void NavButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string tag)
        {
            // The RadioButton Tag values 0 to 3 in the XAML are the navigation indices. A Tag
            // that is not an integer is ignored.
            if (DataContext is MainViewModel mainVm && int.TryParse(tag, out var index))
            {
                mainVm.SelectedNavIndex = index;
            }
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Runs on every close attempt, including ones cancelled to the tray; see
        // SaveWindowPosition for when it actually records anything.
        SaveWindowPosition();

        if (_forceClose) return;

        var config = App.Services.GetRequiredService<ConfigManager>();
        if (config.Settings.MinimizeToTray)
        {
            // Cancelling keeps the window object alive so ShowAndActivate can bring it back from
            // the tray.
            e.Cancel = true;
            MinimizeToTray();
        }
        else
        {
            // Set before Shutdown so a later Closing call returns right after saving the position
            // instead of cleaning up a second time.
            _forceClose = true;
            CleanupAndShutdown();
            System.Windows.Application.Current.Shutdown();
        }
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            var config = App.Services.GetRequiredService<ConfigManager>();
            if (config.Settings.MinimizeToTray)
            {
                MinimizeToTray();
            }
        }
    }

    /// <summary>
    /// The window is minimized and removed from the taskbar but not hidden; ShowAndActivate
    /// reverses both steps.
    /// </summary>
    private void MinimizeToTray()
    {
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
    }

    private void TrayIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
    {
        ShowAndActivate();
    }

    private void TrayMenu_Open(object sender, RoutedEventArgs e)
    {
        ShowAndActivate();
    }

    private void TrayMenu_ToggleWidget(object sender, RoutedEventArgs e)
    {
        if (_widgetWindow == null) return;

        var config = App.Services.GetRequiredService<ConfigManager>();
        var widgetViewModel = App.Services.GetRequiredService<WidgetViewModel>();
        // Refreshed first so the pinned count reflects edits made since the last refresh.
        widgetViewModel.RefreshProfiles();

        if (_widgetWindow.IsVisible)
        {
            _widgetWindow.Hide();
            TrayWidgetToggle.Header = "Show Widget";
            config.Settings.ShowWidget = false;
        }
        else
        {
            // Hiding is always allowed; showing is refused with a message when nothing is pinned,
            // and that path returns before saving the setting.
            if (widgetViewModel.WidgetProfiles.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "No profiles are pinned to the widget.\n\nEdit a profile and enable \"Show on Widget\" first.",
                    "SimSwitch Widget",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }
            _widgetWindow.Show();
            TrayWidgetToggle.Header = "Hide Widget";
            config.Settings.ShowWidget = true;
        }
        config.Save();
    }

    /// <summary>
    /// Launches the Inno Setup installer (already silent) and shuts this process
    /// down so the installer can replace running binaries. /CLOSEAPPLICATIONS plus
    /// /RELAUNCH=1 make the installer close any stragglers and reopen the new
    /// version, so "Update now" doesn't strand the user staring at a dead window.
    /// </summary>
    public void InstallUpdateAndExit(string installerPath)
    {
        Log.Information("Starting update installer {Path}", installerPath);

        var startInfo = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /RELAUNCH=1",
            UseShellExecute = false,
        };
        // The using only releases the process handle; it does not wait for the installer, and if
        // Start throws the exception propagates before any shutdown step runs.
        using (Process.Start(startInfo))
        {
        }

        // Must be set before Close, otherwise Window_Closing would cancel and hide to the tray
        // when tray mode is on.
        _forceClose = true;
        CleanupAndShutdown();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void TrayMenu_Exit(object sender, RoutedEventArgs e)
    {
        _forceClose = true;
        CleanupAndShutdown();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void CleanupAndShutdown()
    {
        // Disposing the timer first stops further update checks from firing during teardown.
        _updateCheckTimer?.Dispose();
        var globalHotkey = App.Services.GetRequiredService<GlobalHotkeyService>();
        globalHotkey.Shutdown();

        if (_widgetWindow != null)
        {
            // The widget's ForceClose flag is set before Close is called on it.
            _widgetWindow.ForceClose = true;
            _widgetWindow.Close();
        }
        TrayIcon.Dispose();
    }

    private void ShowAndActivate()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Ensures widget visibility matches whether profiles are pinned.
    /// Shows the widget if profiles exist and it's hidden, hides if no profiles.
    /// </summary>
    public void EnsureWidgetVisible()
    {
        if (_widgetWindow == null) return;

        var widgetViewModel = App.Services.GetRequiredService<WidgetViewModel>();
        widgetViewModel.RefreshProfiles();

        // Four cases: pinned profiles and hidden shows it, none pinned and visible hides it, and
        // the two matching states change nothing and skip the save; the stored ShowWidget setting
        // is overwritten in either change.
        if (widgetViewModel.WidgetProfiles.Count > 0 && !_widgetWindow.IsVisible)
        {
            _widgetWindow.Show();
            TrayWidgetToggle.Header = "Hide Widget";
            var config = App.Services.GetRequiredService<ConfigManager>();
            config.Settings.ShowWidget = true;
            config.Save();
        }
        else if (widgetViewModel.WidgetProfiles.Count == 0 && _widgetWindow.IsVisible)
        {
            _widgetWindow.Hide();
            TrayWidgetToggle.Header = "Show Widget";
            var config = App.Services.GetRequiredService<ConfigManager>();
            config.Settings.ShowWidget = false;
            config.Save();
        }
    }

    /// <summary>
    /// Hides the widget ahead of a display-device change pass.
    /// Remembers whether it was visible so ShowWidgetAfterDisplayChange can re-show.
    /// </summary>
    public void HideWidgetForDisplayChange()
    {
        if (_widgetWindow == null) return;
        _widgetWasVisible = _widgetWindow.IsVisible;
        if (_widgetWasVisible)
        {
            // Animations are stopped before the hide.
            _widgetWindow.StopAllAnimations();
            _widgetWindow.Hide();
        }
    }

    /// <summary>
    /// Re-shows the widget after a display-device change pass if it was visible
    /// when HideWidgetForDisplayChange ran.
    /// </summary>
    public void ShowWidgetAfterDisplayChange()
    {
        // The flag is not cleared here, so a second call without an intervening hide re-shows
        // again.
        if (_widgetWindow == null || !_widgetWasVisible) return;
        try
        {
            _widgetWindow.Show();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to re-show widget after display change");
        }
    }

    private void SaveWindowPosition()
    {
        // Only persist when in normal state to capture user-chosen position,
        // not the position the OS uses while minimized/maximized.
        if (WindowState == WindowState.Normal)
        {
            // WPF reports an unset Width or Height as NaN; the finite checks keep such values from
            // overwriting the last good stored value, though Save still runs.
            var config = App.Services.GetRequiredService<ConfigManager>();
            if (IsFiniteDouble(Left)) config.Settings.WindowLeft = Left;
            if (IsFiniteDouble(Top)) config.Settings.WindowTop = Top;
            if (IsFiniteDouble(Width)) config.Settings.WindowWidth = Width;
            if (IsFiniteDouble(Height)) config.Settings.WindowHeight = Height;
            config.Save();
        }
    }

    private static bool IsFiniteDouble(double value)
        => !double.IsInfinity(value) && !double.IsNaN(value);

    private void RestoreWindowPosition()
    {
        var settings = App.Services.GetRequiredService<ConfigManager>().Settings;
        // All four values are required; a partial record leaves the default startup placement
        // untouched.
        if (settings.WindowLeft.HasValue && settings.WindowTop.HasValue &&
            settings.WindowWidth.HasValue && settings.WindowHeight.HasValue)
        {
            var rect = new Rect(
                settings.WindowLeft.Value,
                settings.WindowTop.Value,
                settings.WindowWidth.Value,
                settings.WindowHeight.Value);

            // Manual placement is needed or WPF's startup location would override the Left and Top
            // set below.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = settings.WindowWidth.Value;
            Height = settings.WindowHeight.Value;

            // The visibility test uses the saved size, before any clamping below.
            if (MonitorBoundsHelper.IsVisibleOnAnyMonitor(rect))
            {
                Left = settings.WindowLeft.Value;
                Top = settings.WindowTop.Value;
            }
            else
            {
                // Saved position no longer visible (monitor unplugged, resolution
                // change). Clamp to the work area, then center on primary.
                var wa = SystemParameters.WorkArea;
                // Example: a saved 1920x1080 size on a 1366x728 work area becomes 1366x728 and is
                // then centered on the primary monitor.
                Width = Math.Min(Width, wa.Width);
                Height = Math.Min(Height, wa.Height);
                var centered = MonitorBoundsHelper.CenterOnPrimary(Width, Height);
                Left = centered.X;
                Top = centered.Y;
            }
        }
    }

    private void ShowWelcomeOverlay()
    {
        var onboarding = App.Services.GetRequiredService<OnboardingService>();
        var welcomeVm = new WelcomeOverlayViewModel(onboarding);

        var welcome = new WelcomeOverlayWindow
        {
            DataContext = welcomeVm,
            Owner = this
        };

        welcomeVm.CreateProfileRequested += () =>
        {
            // The overlay is closed first, then the dashboard's new-profile command runs only if
            // it can execute.
            welcome.Close();
            var dashboard = App.Services.GetRequiredService<DashboardViewModel>();
            if (dashboard.CreateNewProfileCommand.CanExecute(null))
                dashboard.CreateNewProfileCommand.Execute(null);
        };

        welcomeVm.Dismissed += () => welcome.Close();

        // Modal and owned by this window, so the main window is blocked until it closes.
        welcome.ShowDialog();
    }

    private void Discord_Click(object sender, RoutedEventArgs e)
    {
        UrlLauncher.Open(SimSwitch.Core.AppLinks.DiscordUrl);
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        UrlLauncher.Open(SimSwitch.Core.AppLinks.DonateUrl);
    }

    /// <summary>
    /// Rebuild the tray context menu's profile items so they reflect the
    /// current profile set, then re-register the profile hotkeys.
    /// </summary>
    public void RefreshTrayProfileMenu()
    {
        var profileService = App.Services.GetRequiredService<Core.Services.Interfaces.IProfileService>();
        var dashboardVm = App.Services.GetRequiredService<DashboardViewModel>();
        var profiles = profileService.GetAllProfiles();

        // Keep items [0]=Open, [1]=Show/Hide Widget, [2]=separator before profiles.
        // Remove the profile items between index 3 and the profile separator.
        for (int i = TrayContextMenu.Items.IndexOf(TrayProfileSeparator); i > 3; i--)
            TrayContextMenu.Items.RemoveAt(3);

        var insertAt = 3;
        foreach (var profile in profiles)
        {
            var item = new MenuItem { Header = profile.Name };
            // The handler captures this profile object, so a menu item keeps switching to it until
            // the next rebuild replaces the item.
            item.Click += async (_, _) =>
            {
                await dashboardVm.RequestSwitchAsync(profile);
                App.Services.GetRequiredService<WidgetViewModel>().RefreshProfiles();
            };
            TrayContextMenu.Items.Insert(insertAt++, item);
        }

        var failed = App.Services.GetRequiredService<GlobalHotkeyService>()
            .RegisterProfileHotkeys(profiles);
        // Example: one failure "Ctrl+Alt+1" gives "Couldn't register hotkey Ctrl+Alt+1 — it may be
        // in use by another app."; no failures sets null and clears any earlier warning.
        dashboardVm.HotkeyWarning = failed.Count > 0
            ? "Couldn't register hotkey " + string.Join(", ", failed) +
              " — it may be in use by another app."
            : null;

        // Refreshed last so the widget's list matches the profile set just used for the menu and
        // hotkeys.
        App.Services.GetRequiredService<WidgetViewModel>().RefreshProfiles();
    }
}
