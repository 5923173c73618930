using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SimSwitch.App.Helpers;
using SimSwitch.Core.Configuration;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services;
using SimSwitch.Core.Services.Interfaces;
using Serilog;

namespace SimSwitch.App.ViewModels;

/// <summary>
/// View model for application settings — persists to <see cref="ConfigManager"/>.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ConfigManager _configManager;
    private readonly IProfileService _profileService;
    private readonly ILogger _logger = Log.ForContext<SettingsViewModel>();
    private CancellationTokenSource? _statusClearCts;

    // HKCU Run registry — legacy startup entry, removed when startup is applied.
    private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "SimSwitch";

    [ObservableProperty]
    private bool _minimizeToTray;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _startMinimized;

    [ObservableProperty]
    private bool _enableGameDetection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSaveSuccess))]
    private string _saveStatus = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSaveSuccess))]
    private bool _saveStatusIsError;

    [ObservableProperty]
    private ObservableCollection<Profile> _availableProfiles = new();

    [ObservableProperty]
    private Guid? _startupProfileId;

    [ObservableProperty]
    private bool _settingsUpdateAvailable;

    [ObservableProperty]
    private string _settingsUpdateText = "";

    public SettingsViewModel(ConfigManager configManager, IProfileService profileService)
    {
        _configManager = configManager;
        _profileService = profileService;
        LoadSettings();
    }

    /// <summary>
    /// True only when SaveStatus is a success message (not empty and not an error).
    /// </summary>
    public bool ShowSaveSuccess => !string.IsNullOrEmpty(SaveStatus) && !SaveStatusIsError;

    /// <summary>
    /// The selected startup profile (maps to and from StartupProfileId).
    /// </summary>
    public Profile? SelectedStartupProfile
    {
        // Returns null when the stored id matches no loaded profile, though StartupProfileId keeps
        // that id.
        get => StartupProfileId.HasValue
            ? AvailableProfiles.FirstOrDefault(p => p.Id == StartupProfileId.Value)
            : null;
        set
        {
            StartupProfileId = value?.Id;
            // Setting StartupProfileId already notifies this property through
            // OnStartupProfileIdChanged, so a selected value raises it twice.
            OnPropertyChanged();
        }
    }

    partial void OnStartupProfileIdChanged(Guid? value) => OnPropertyChanged(nameof(SelectedStartupProfile));

    [RelayCommand]
    private void SaveSettings()
    {
        try
        {
            _configManager.Settings.MinimizeToTray = MinimizeToTray;
            _configManager.Settings.StartWithWindows = StartWithWindows;
            _configManager.Settings.StartMinimized = StartMinimized;
            _configManager.Settings.EnableGameDetection = EnableGameDetection;
            _configManager.Settings.StartupProfileId = StartupProfileId;
            _configManager.Save();

            // Apply game detection service state (start or stop).
            if (App.Services.GetService(typeof(IGameDetectionService)) is IGameDetectionService gameDetection)
            {
                if (EnableGameDetection && !gameDetection.IsRunning)
                {
                    // The main window subscribes to detection events before Start, so events
                    // raised as the service starts are not missed.
                    if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                        mw.EnsureGameDetectionSubscribed(gameDetection);
                    gameDetection.Start();
                }
                else if (!EnableGameDetection && gameDetection.IsRunning)
                {
                    gameDetection.Stop();
                }
            }

            // Apply Windows-startup preference (Task Scheduler).
            var startupNote = ApplyStartWithWindows(StartWithWindows);

            // A startup problem is still shown as an error for five seconds, even though the
            // settings file has already been saved.
            if (startupNote != null)
                SetStatusWithAutoClear(startupNote, isError: true, delayMs: 5000);
            else
                SetStatusWithAutoClear("Settings saved.", isError: false, delayMs: 3000);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save settings");
            SetStatusWithAutoClear(ex.Message, isError: true, delayMs: 3000);
        }
    }

    private void SetStatusWithAutoClear(string message, bool isError, int delayMs = 3000)
    {
        SaveStatus = message;
        SaveStatusIsError = isError;
        // Any pending clear from an earlier message is cancelled and disposed before a new timer
        // starts; only one timer is live at a time.
        _statusClearCts?.Cancel();
        _statusClearCts?.Dispose();
        _statusClearCts = new CancellationTokenSource();
        var token = _statusClearCts.Token;
        // The continuation shares the token, so any newer status cancels this clear and a stale
        // timer never wipes a fresh message.
        Task.Delay(delayMs, token).ContinueWith(_ =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SaveStatus = string.Empty;
                SaveStatusIsError = false;
            }),
            token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
    }

    /// <summary>
    /// Adds/removes the app from Windows startup.
    ///
    /// Uses a Task Scheduler logon task. When enabled, the task runs the app with
    /// <c>--minimize</c>. Any legacy "SimSwitch" value under the HKCU Run key is
    /// removed first. Failure is surfaced as a user-visible note.
    /// </summary>
    /// <returns>Null on success; a user-visible note if something went wrong.</returns>
    private string? ApplyStartWithWindows(bool enable)
    {
        try
        {
            // Best-effort cleanup of the legacy HKCU Run entry.
            try
            {
                // A missing Run key yields null and is skipped; any failure here is swallowed so
                // task registration still runs.
                using var legacy = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: true);
                legacy?.DeleteValue(AppName, throwOnMissingValue: false);
            }
            catch { /* ignore — legacy cleanup is best-effort */ }

            var exePath = Environment.ProcessPath ?? Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(exePath))
                return "Saved, but could not determine application path for startup registration.";

            if (enable)
            {
                // Task Scheduler: ONLOGON + HIGHEST runs the app at logon with the highest privileges.
                var exit = RunSchtasks(
                    $"/Create /TN \"SimSwitch\" /TR \"\\\"{exePath}\\\" --minimize\" /SC ONLOGON /RL HIGHEST /F");
                // A null exit code, meaning timeout or no process, is also reported as a possible
                // failure.
                if (exit == 0)
                {
                    _logger.Information("Added to Windows startup via Task Scheduler");
                    return null;
                }
                _logger.Warning("Task Scheduler returned exit code {Code}", exit);
                return "Saved, but startup registration may have failed — check Task Scheduler.";
            }
            else
            {
                // The delete exit code is only logged: a task that never existed makes this fail,
                // and that still counts as disabled.
                var exit = RunSchtasks("/Delete /TN \"SimSwitch\" /F");
                _logger.Information("Removed from Windows startup (Task Scheduler), exit code {Code}", exit);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to update Windows startup");
            return $"Saved, but startup registration failed: {ex.Message}";
        }
    }

    /// <summary>Runs schtasks.exe with the given arguments and returns the exit code.</summary>
    private static int? RunSchtasks(string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "schtasks.exe",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = Process.Start(psi);
        if (p == null) return null;
        // Waits at most five seconds; on timeout the process is killed and null returned, which
        // callers treat as unknown.
        if (!p.WaitForExit(5000))
        {
            try { p.Kill(); } catch { /* ignore */ }
            return null;
        }
        return p.ExitCode;
    }

    private void LoadSettings()
    {
        var settings = _configManager.Settings;
        MinimizeToTray = settings.MinimizeToTray;
        StartWithWindows = settings.StartWithWindows;
        StartMinimized = settings.StartMinimized;
        EnableGameDetection = settings.EnableGameDetection;

        // Verify the startup task exists when StartWithWindows is enabled and
        // re-register it when missing. Off the UI thread so the settings form opens instantly.
        if (StartWithWindows)
        {
            // Runs on a pool thread and starts schtasks.exe, which can block for up to five
            // seconds per call.
            _ = Task.Run(EnsureScheduledTaskExists);
        }

        Refresh();
    }

    /// <summary>Reloads available profiles and the startup-profile selection from disk.</summary>
    public void Refresh()
    {
        try
        {
            // If loading fails, the previous collection stays in place and the startup profile id
            // is still reloaded below.
            AvailableProfiles = new ObservableCollection<Profile>(_profileService.GetAllProfiles());
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to load profiles for settings");
        }
        StartupProfileId = _configManager.Settings.StartupProfileId;
        // Raised again because replacing AvailableProfiles can change what the getter resolves,
        // even when the id is unchanged.
        OnPropertyChanged(nameof(SelectedStartupProfile));
    }

    /// <summary>
    /// Ensures the Task Scheduler entry exists when <c>StartWithWindows</c> is enabled,
    /// creating it when the query reports it missing.
    /// </summary>
    private void EnsureScheduledTaskExists()
    {
        try
        {
            // A null result means the check could not complete, so nothing is created; only a
            // nonzero exit is taken as the task being missing.
            var queryExit = RunSchtasks("/Query /TN \"SimSwitch\"");
            if (queryExit == null)
            {
                _logger.Warning("Could not verify startup scheduled task (schtasks did not complete)");
                return;
            }
            if (queryExit != 0)
            {
                _logger.Information(
                    "StartWithWindows is enabled but scheduled task is missing — creating it now (upgrade from pre-1.0.3)");
                var note = ApplyStartWithWindows(enable: true);
                if (note != null) _logger.Warning("Startup task re-creation failed: {Error}", note);
            }
            else
            {
                _logger.Debug("Startup scheduled task verified");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to verify startup scheduled task (non-fatal)");
        }
    }

    [RelayCommand]
    private void OpenDonate() => UrlLauncher.Open(SimSwitch.Core.AppLinks.DonateUrl);

    public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version is Version v
        ? $"v{v.Major}.{v.Minor}.{v.Build}"
        : "unknown";

    public void RefreshUpdateStatus(UpdateCheckService updateService)
    {
        // An update flag with an empty version string shows nothing rather than a "v available"
        // label.
        if (updateService.UpdateAvailable && !string.IsNullOrEmpty(updateService.LatestVersionString))
        {
            SettingsUpdateAvailable = true;
            SettingsUpdateText = $"v{updateService.LatestVersionString} available";
        }
        else
        {
            SettingsUpdateAvailable = false;
            SettingsUpdateText = string.Empty;
        }
    }
}
