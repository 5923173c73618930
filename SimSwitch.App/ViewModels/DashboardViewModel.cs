/*
 * Backs the dashboard: it holds the bindable profile list and active profile, runs profile
 * switches, opens a ProfileEditorViewModel for create, edit and duplicate, imports, exports and
 * makes shortcuts for profiles, and drives the update banner. A switch runs on a background task
 * and streams each step result to SwitchLog, SwitchLogText and the overlay from
 * SwitchOverlayService. It is guarded twice: RequestSwitchAsync checks first, then SwitchToProfile
 * checks IsSwitching and SwitchGate. After any change to stored profiles, LoadProfiles rebuilds
 * Profiles and ActiveProfile from IProfileService, and RefreshHotkeysAndWidget updates the tray
 * menu. CheckForUpdate sets _updateDownloadUrl and the banner text, which DownloadUpdate and
 * DismissUpdate later act on.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SimSwitch.App.Services;
using SimSwitch.App.Views;
using SimSwitch.Core;
using SimSwitch.Core.Configuration;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.App.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly IProfileService _profileService;
    private readonly IProfileSwitcher _profileSwitcher;
    private readonly SwitchOverlayService _overlayService;
    private readonly ConfigManager _configManager;

    /// <summary>
    /// LoadProfiles replaces this collection as a whole rather than editing it, so bindings see a
    /// fresh set of Profile instances after every reload.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Profile> _profiles = new();
    [ObservableProperty] private Profile? _activeProfile;
    [ObservableProperty] private bool _isSwitching;
    /// <summary>
    /// Cleared when each switch starts; SwitchLogText is the SummaryText of every entry here joined
    /// by newlines, rebuilt in full on each reported step.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SwitchStepResult> _switchLog = new();
    [ObservableProperty] private string _switchLogText = string.Empty;
    /// <summary>
    /// IsEditing and EditorViewModel are always set together; every editor callback below resets
    /// both to close the editor.
    /// </summary>
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private ProfileEditorViewModel? _editorViewModel;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _hotkeyWarning;
    /// <summary>
    /// Token source for the pending status-clear timer started by ShowStatus; each call cancels and
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _statusClearCts;

    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private string _updateVersionText = "";
    [ObservableProperty] private string _updateButtonText = "Download";
    /// <summary>
    /// True from the start of a one-click update until it fails; it blocks repeat downloads and
    /// stops CheckForUpdate from overwriting the progress text on the button.
    /// </summary>
    [ObservableProperty] private bool _isUpdating;
    private readonly IWindowResizeService _windowResizeService;
    private readonly OnboardingService _onboardingService;
    /// <summary>
    /// Starts at the releases page; CheckForUpdate replaces it with the service's URL only when
    /// IsTrustedDownloadUrl accepts it.
    /// </summary>
    private string _updateDownloadUrl = AppLinks.ReleasesUrl;

    public DashboardViewModel(
        IProfileService profileService,
        IProfileSwitcher profileSwitcher,
        SwitchOverlayService overlayService,
        ConfigManager configManager,
        IWindowResizeService windowResizeService,
        OnboardingService onboardingService)
    {
        _profileService = profileService;
        _profileSwitcher = profileSwitcher;
        _overlayService = overlayService;
        _configManager = configManager;
        _windowResizeService = windowResizeService;
        _onboardingService = onboardingService;
        // Runs last so that _profileService and _configManager are already assigned, which
        // LoadProfiles needs to fill Profiles and ActiveProfile before the first binding.
        LoadProfiles();
    }

    /// <summary>
    /// Shows <paramref name="message"/> on the dashboard status line, then
    /// clears it after 5 seconds. A newer message resets the timer, so a
    /// stale timeout can't clobber a later message.
    /// </summary>
    public void ShowStatus(string message)
    {
        StatusMessage = message;
        // Example: message A at 0 s and message B at 3 s. A's delay is cancelled, and because the
        // continuation uses the same token with NotOnCanceled it never runs, so B is cleared at 8
        // s.
        _statusClearCts?.Cancel();
        _statusClearCts?.Dispose();
        _statusClearCts = new CancellationTokenSource();
        var token = _statusClearCts.Token;
        // The continuation runs on the thread pool (TaskScheduler.Default), so it marshals back
        // through the dispatcher; if Application.Current is null the clear is skipped.
        Task.Delay(5000, token).ContinueWith(_ =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() => StatusMessage = null),
            token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
    }

    /// <summary>
    /// Entry point for every UI-initiated switch request (dashboard card,
    /// widget card, tray menu). Refuses up front — logging and showing a
    /// status message — when a switch is already running.
    /// </summary>
    public async Task RequestSwitchAsync(Profile profile)
    {
        // Also checks the switcher's own flag, so a request is refused whenever the switcher
        // reports work in progress, even while this command is idle.
        if (SwitchToProfileCommand.IsRunning || _profileSwitcher.IsSwitchInProgress)
        {
            Log.Information("Switch to '{Name}' refused — a switch is already in progress", profile.Name);
            ShowStatus("A switch is already in progress");
            return;
        }

        // SwitchToProfile checks again, because the command can also be invoked directly from
        // bindings without passing through here.
        await SwitchToProfileCommand.ExecuteAsync(profile);
    }

    [RelayCommand]
    private async Task SwitchToProfile(Profile profile)
    {
        if (profile == null) return;

        // Order matters. When IsSwitching is true, TryEnter is never called, and this early return
        // comes before the try block. Exit in the finally therefore runs only after a TryEnter
        // that succeeded.
        if (IsSwitching || !SwitchGate.TryEnter(_profileSwitcher))
        {
            Log.Information("Switch to '{Name}' refused — a switch is already in progress", profile.Name);
            ShowStatus("A switch is already in progress");
            return;
        }

        IsSwitching = true;
        SwitchLog.Clear();
        SwitchLogText = string.Empty;

        // Show the overlay before running the switch so the UI stays responsive
        var overlay = _overlayService.Show(profile.Name);

        // The handler uses Dispatcher.Invoke so that SwitchLog, which is bound to the UI, and the
        // overlay's progress are only touched on the UI thread, whatever thread reports the step.
        var progress = new Progress<SwitchStepResult>(step =>
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                SwitchLog.Add(step);
                SwitchLogText = string.Join(Environment.NewLine, SwitchLog.Select(s => s.SummaryText));
                overlay.Progress.Report(step);
            });
        });

        try
        {
            // Task.Run moves the whole switch off the UI thread; step results come back only
            // through the progress callback above.
            var result = await Task.Run(async () =>
                await _profileSwitcher.SwitchToProfileAsync(profile, progress));

            // Runs whether or not result.Success is true, so the dashboard and widget show
            // whatever the service now reports as active, even after a partial failure.
            ActiveProfile = _profileService.GetActiveProfile();
            LoadProfiles();
            (App.Services.GetService(typeof(WidgetViewModel)) as WidgetViewModel)?.RefreshProfiles();

            // The overlay is closed with the switcher's own success flag and error message.
            await _overlayService.FinishAsync(overlay, result.Success, result.ErrorMessage);
        }
        catch (Exception ex)
        {
            // Exceptions from the switch or from the refresh above land here; the overlay is still
            // finished, as a failure with the exception message.
            Log.Error(ex, "Profile switch to '{Name}' failed", profile.Name);
            await _overlayService.FinishAsync(overlay, false, ex.Message);
        }
        finally
        {
            // Always runs, so the flag and the gate are released even after an exception and a
            // later switch is not blocked.
            IsSwitching = false;
            SwitchGate.Exit();
        }
    }

    [RelayCommand]
    private async Task CreateNewProfile()
    {
        // A new editor is resolved from the container on each call; if it cannot be resolved, the
        // command does nothing.
        var editorVm = App.Services.GetService(typeof(ProfileEditorViewModel)) as ProfileEditorViewModel;
        if (editorVm == null) return;

        // Captured before the editor opens and read inside the callback, so the onboarding
        // completion and the WhatsNext dialog depend on the state when creation began, not on the
        // state after the save.
        bool wasFirstProfile = _onboardingService.IsFirstProfile;

        // Callbacks are attached before the editor is shown and loaded, so a save or cancel during
        // loading still closes the editor.
        editorVm.ProfileSaved = () =>
        {
            IsEditing = false;
            EditorViewModel = null;
            LoadProfiles();
            RefreshHotkeysAndWidget();
            if (wasFirstProfile)
            {
                _onboardingService.MarkOnboardingComplete();
                SimSwitch.App.Views.WhatsNextDialog.Show(null);
            }
        };
        // A cancelled create saves nothing, so the profile list is not reloaded.
        editorVm.Cancelled = () => { IsEditing = false; EditorViewModel = null; };
        EditorViewModel = editorVm;
        // IsEditing is set before the await, so the editor view appears while LoadForNewAsync is
        // still filling it.
        IsEditing = true;
        await editorVm.LoadForNewAsync();
    }

    [RelayCommand]
    private async Task EditProfile(Profile profile)
    {
        if (profile == null) return;
        var editorVm = App.Services.GetService(typeof(ProfileEditorViewModel)) as ProfileEditorViewModel;
        if (editorVm == null) return;

        editorVm.ProfileSaved = () =>
        {
            IsEditing = false;
            EditorViewModel = null;
            LoadProfiles();
            RefreshHotkeysAndWidget();
            // Restart the process watcher if this is the active profile and rules changed
            var activeProfile = _profileService.GetActiveProfile();
            // The watcher is only restarted when the edited profile is the one the service reports
            // as active. It uses rules fetched fresh from the service, not the instance that was
            // passed in.
            if (activeProfile != null && activeProfile.Id == profile.Id)
            {
                var updatedProfile = _profileService.GetProfile(profile.Id);
                if (updatedProfile != null)
                {
                    _windowResizeService.StartProcessWatcher(updatedProfile.WindowResizeRules);
                    Log.Information("Restarted process watcher for active profile after edit ({Count} rules)",
                        updatedProfile.WindowResizeRules.Count);
                }
            }
        };
        // Unlike the create and duplicate paths, cancelling an edit also reloads profiles from the
        // service.
        editorVm.Cancelled = () => { IsEditing = false; EditorViewModel = null; LoadProfiles(); };
        EditorViewModel = editorVm;
        IsEditing = true;
        await editorVm.LoadForEditingAsync(profile);
    }

    [RelayCommand]
    private void ToggleWidgetPin(Profile profile)
    {
        if (profile == null) return;
        // The bound instance is changed in place, saved, and then replaced by a fresh load, after
        // which the main window is asked to keep the widget visible.
        profile.ShowOnWidget = !profile.ShowOnWidget;
        _profileService.SaveProfile(profile);
        LoadProfiles();
        RefreshHotkeysAndWidget();
        (System.Windows.Application.Current.MainWindow as MainWindow)?.EnsureWidgetVisible();
    }

    [RelayCommand]
    private void DeleteProfile(Profile profile)
    {
        if (profile == null) return;
        // The profile is deleted only when the confirm dialog returns true; a cancel leaves
        // everything unchanged.
        if (!SimSwitch.App.Views.ConfirmDialog.Show("Delete Profile",
            $"Are you sure you want to delete \"{profile.Name}\"?\nThis cannot be undone.",
            confirmText: "Delete", isDestructive: true))
            return;

        _profileService.DeleteProfile(profile.Id);
        LoadProfiles();
        RefreshHotkeysAndWidget();
    }

    [RelayCommand]
    private async Task DuplicateProfile(Profile profile)
    {
        if (profile == null) return;
        var editorVm = App.Services.GetService(typeof(ProfileEditorViewModel)) as ProfileEditorViewModel;
        if (editorVm == null) return;

        editorVm.ProfileSaved = () =>
        {
            IsEditing = false;
            EditorViewModel = null;
            LoadProfiles();
            RefreshHotkeysAndWidget();
        };
        editorVm.Cancelled = () => { IsEditing = false; EditorViewModel = null; };
        EditorViewModel = editorVm;
        IsEditing = true;
        await editorVm.LoadForDuplicateAsync(profile);
    }

    [RelayCommand]
    private void CreateDesktopShortcut(Profile profile)
    {
        if (profile == null) return;

        // Validate the profile name BEFORE we interpolate it into the .lnk's
        // Arguments. Profile names are user-controlled (and importable as-is
        // from .json exports) — interpolating a name containing `"` would break
        // out of the quoted Arguments token.
        if (!SimSwitch.Core.Helpers.ProfileNameValidator.IsValid(profile.Name, out _))
        {
            Log.Warning("Cannot create shortcut — profile name '{Name}' contains unsafe characters", profile.Name);
            ShowError("Create Shortcut Failed",
                "The profile name contains characters that can't be used in a shortcut. " +
                "Rename the profile and try again.");
            return;
        }

        try
        {
            // Prefer the real running executable path.
            var exePath = Environment.ProcessPath
                          ?? System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(exePath))
            {
                Log.Warning("Cannot create shortcut — unable to determine exe path");
                ShowError("Create Shortcut Failed", "Could not determine the SimSwitch executable path.");
                return;
            }

            // Resolve the Known Folder properly (handles OneDrive redirection etc.)
            var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Falls back to a Desktop folder under the user profile when the known folder is empty
            // or missing.
            if (string.IsNullOrEmpty(desktopDir) || !Directory.Exists(desktopDir))
                desktopDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");

            // Path.GetFileName keeps only the last path segment, so a name such as "a/b" gives
            // "b.lnk" rather than a file in a subfolder.
            var fileName = Path.GetFileName($"{profile.Name}.lnk");
            var shortcutPath = Path.Combine(desktopDir, fileName);

            // Use WScript.Shell to create .lnk file
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                ShowError("Create Shortcut Failed", "Windows Script Host is not available on this system.");
                return;
            }

            dynamic? shell = null;
            dynamic? shortcut = null;
            try
            {
                // The COM objects are late-bound through dynamic, so member names on the shortcut
                // are resolved only at run time.
                shell = Activator.CreateInstance(shellType);
                shortcut = shell!.CreateShortcut(shortcutPath);
                shortcut.TargetPath = exePath;
                // The name was validated above, so a quote inside it cannot end the quoted
                // argument early.
                shortcut.Arguments = $"--switch \"{profile.Name}\"";
                shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                shortcut.Description = $"Switch to {profile.Name} profile";
                // ",0" selects the first icon resource in the executable.
                shortcut.IconLocation = $"{exePath},0";
                shortcut.Save();
                Log.Information("Created desktop shortcut for profile '{Name}' at {Path}", profile.Name, shortcutPath);
            }
            finally
            {
                // Released in the finally so the COM references are freed even when Save throws;
                // the shortcut is released before the shell that created it.
                if (shortcut != null) Marshal.ReleaseComObject(shortcut);
                if (shell != null) Marshal.ReleaseComObject(shell);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to create desktop shortcut for profile '{Name}'", profile.Name);
            ShowError("Create Shortcut Failed", "Could not create the desktop shortcut:\n\n" + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ResizeWindowsNow(Profile profile)
    {
        // A profile with no resize rules makes this a no-op.
        if (profile == null || profile.WindowResizeRules.Count == 0)
            return;

        try
        {
            await _windowResizeService.ResizeNowAsync(profile.WindowResizeRules);
            Log.Information("Resize Now applied for profile '{Name}'", profile.Name);
        }
        catch (Exception ex)
        {
            // Failures are logged only; no dialog is shown.
            Log.Error(ex, "Resize Now failed for profile '{Name}'", profile.Name);
        }
    }

    [RelayCommand]
    private void ExportProfile(Profile profile)
    {
        if (profile == null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{profile.Name}.json",
            Filter = "JSON files (*.json)|*.json",
            Title = "Export Profile"
        };

        // ShowDialog returns bool?, so only an explicit true continues; closing the dialog returns
        // quietly.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Serializes the live bound instance, including the IsActive and IsStartupProfile
            // flags set by LoadProfiles; ImportProfile resets these flags on the way back in.
            var json = System.Text.Json.JsonSerializer.Serialize(profile, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(dialog.FileName, json);
            Log.Information("Exported profile '{Name}' to {Path}", profile.Name, dialog.FileName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to export profile '{Name}'", profile.Name);
            ShowError("Export Failed", $"Could not export \"{profile.Name}\":\n\n{ex.Message}");
        }
    }

    [RelayCommand]
    private void ImportProfile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON files (*.json)|*.json",
            Title = "Import Profile"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // Safety: check file size before reading into memory
            var fileInfo = new FileInfo(dialog.FileName);
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes, checked before the file is read.
            if (fileInfo.Length > 10 * 1024 * 1024) // 10 MB max
            {
                Log.Warning("Import rejected — file too large ({Size} bytes)", fileInfo.Length);
                System.Windows.MessageBox.Show("Profile file is too large (max 10 MB). Profiles are typically under 50 KB.", "Import Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var json = File.ReadAllText(dialog.FileName);
            // Property names match regardless of case; JSON nested deeper than 32 levels makes
            // Deserialize throw, which the catch below reports.
            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 32 };
            // A file containing only the JSON literal null deserializes to null and is handled by
            // the check below.
            var profile = System.Text.Json.JsonSerializer.Deserialize<Profile>(json, options);
            if (profile == null)
            {
                Log.Warning("Import failed — file did not contain a valid profile");
                ShowError("Import Failed", "The file does not contain a valid SimSwitch profile.");
                return;
            }

            // Assign a new ID so it doesn't overwrite an existing profile.
            profile.Id = Guid.NewGuid();
            // Exported files carry these display flags, so they are cleared to keep an import from
            // claiming active or startup status.
            profile.IsActive = false;
            profile.IsStartupProfile = false;

            // Sanitize text fields — strip characters unsafe for filenames or UI
            profile.Name = Core.Helpers.ProfileNameValidator.Sanitize(profile.Name);

            // Clamp settle delay to a sane range
            profile.DisplaySettleDelayMs = Math.Clamp(profile.DisplaySettleDelayMs, 0, 30000);

            // Cap child list sizes — a crafted import can't balloon the profile
            if (profile.AppsToLaunch.Count > 50) profile.AppsToLaunch = profile.AppsToLaunch.Take(50).ToList();
            // Take(50) keeps the first 50 entries in file order and drops the rest.
            if (profile.AppsToKill.Count > 50) profile.AppsToKill = profile.AppsToKill.Take(50).ToList();
            if (profile.WindowResizeRules.Count > 50) profile.WindowResizeRules = profile.WindowResizeRules.Take(50).ToList();
            if (profile.GameTriggers.Count > 50) profile.GameTriggers = profile.GameTriggers.Take(50).ToList();
            if (profile.DevicesToDisable.Count > 50) profile.DevicesToDisable = profile.DevicesToDisable.Take(50).ToList();
            if (profile.DevicesToEnable.Count > 50) profile.DevicesToEnable = profile.DevicesToEnable.Take(50).ToList();

            // Drop launch entries from an untrusted profile that contain shell
            // metacharacters or point at .bat/.cmd scripts.
            char[] shellChars = ['&', '|', ';', '`', '$', '%'];
            // Example: a path ending in ".BAT" is removed, because the comparison ignores case,
            // and so is any path containing '&' or '%'. Blank paths are removed as well.
            profile.AppsToLaunch.RemoveAll(app =>
                string.IsNullOrWhiteSpace(app.ExecutablePath) ||
                app.ExecutablePath.IndexOfAny(shellChars) >= 0 ||
                app.ExecutablePath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
                app.ExecutablePath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase));

            // Entries that remain keep their executable path, but arguments or a browser URL that
            // fail the checks are blanked rather than dropping the whole entry.
            foreach (var app in profile.AppsToLaunch)
            {
                if (!string.IsNullOrEmpty(app.Arguments) && app.Arguments.IndexOfAny(shellChars) >= 0)
                    app.Arguments = string.Empty;
                if (!string.IsNullOrEmpty(app.BrowserUrl) && !IsSafeBrowserUrl(app.BrowserUrl, shellChars))
                    app.BrowserUrl = string.Empty;
            }

            // Device entries whose VidPid does not exactly match the pattern are removed.
            // "vid_1234&pid_abcd" is kept because matching ignores case; "VID_1234" alone is
            // removed.
            profile.DevicesToDisable.RemoveAll(d => !IsValidVidPid(d.VidPid));
            profile.DevicesToEnable.RemoveAll(d => !IsValidVidPid(d.VidPid));

            // Clear global hotkeys that fail to parse, and do not let an imported
            // profile claim a hotkey already assigned to another profile.
            // Hotkeys are compared by their parsed modifiers and virtual key, not by text, so two
            // spellings of the same combination count as a duplicate.
            if (!string.IsNullOrWhiteSpace(profile.GlobalHotkey))
            {
                // A hotkey that does not parse is cleared rather than failing the import.
                if (!GlobalHotkeyService.TryParseHotkey(profile.GlobalHotkey, out var mods, out var vk))
                {
                    profile.GlobalHotkey = null;
                }
                else
                {
                    // Compares against every stored profile; the import already has a new Guid and
                    // is not yet saved, so it cannot match itself.
                    var duplicate = _profileService.GetAllProfiles().Any(p =>
                        !string.IsNullOrWhiteSpace(p.GlobalHotkey) &&
                        GlobalHotkeyService.TryParseHotkey(p.GlobalHotkey, out var otherMods, out var otherVk) &&
                        otherMods == mods &&
                        otherVk == vk);
                    if (duplicate)
                    {
                        Log.Information("Cleared imported hotkey {Hotkey} — already used by another profile", profile.GlobalHotkey);
                        profile.GlobalHotkey = null;
                    }
                }
            }

            // Runs after Sanitize, so the collision test uses the final name and ignores case.
            var existingNames = _profileService.GetAllProfiles()
                .Select(p => p.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (existingNames.Contains(profile.Name))
            {
                var baseName = profile.Name;
                int suffix = 2;
                // Example: if "Race" and "Race (2)" both exist, the loop moves past 2 and the
                // import is named "Race (3)".
                while (existingNames.Contains($"{baseName} ({suffix})"))
                    suffix++;
                profile.Name = $"{baseName} ({suffix})";
            }

            // The review dialog appears only when launch entries survived the filtering; a profile
            // with none is saved without asking.
            if (profile.AppsToLaunch.Count > 0)
            {
                var details = profile.AppsToLaunch.Select(a =>
                {
                    // Arguments and URL are joined with a space, skipping blank values, so an
                    // entry with neither shows only its path.
                    var extra = string.Join(" ", new[] { a.Arguments, a.BrowserUrl }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    return string.IsNullOrEmpty(extra) ? $"• {a.ExecutablePath}" : $"• {a.ExecutablePath}  {extra}";
                });
                if (!SimSwitch.App.Views.ConfirmDialog.Show("Review Imported Profile",
                    $"\"{profile.Name}\" will launch these programs (as administrator) when you switch to it:\n\n" +
                    string.Join("\n", details) +
                    "\n\nOnly import profiles from sources you trust.",
                    confirmText: "Import"))
                {
                    Log.Information("Import of '{Name}' cancelled by user at launch review", profile.Name);
                    return;
                }
            }

            // Nothing is persisted until every check and the review have passed; any earlier
            // return or exception leaves the stored profiles unchanged.
            _profileService.SaveProfile(profile);
            LoadProfiles();
            RefreshHotkeysAndWidget();
            Log.Information("Imported profile '{Name}' from {Path}", profile.Name, dialog.FileName);
        }
        catch (Exception ex)
        {
            // File, JSON and service errors all end here and are shown with the exception message.
            Log.Error(ex, "Failed to import profile from {Path}", dialog.FileName);
            ShowError("Import Failed", $"Could not import the profile:\n\n{ex.Message}");
        }
    }

    /// <summary>Validates the 'VID_xxxx&PID_xxxx' format used for USB device matching.</summary>
    private static bool IsValidVidPid(string vidPid) =>
        !string.IsNullOrEmpty(vidPid) &&
        System.Text.RegularExpressions.Regex.IsMatch(vidPid, @"^VID_[0-9A-F]{4}&PID_[0-9A-F]{4}$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Rejects quotes, the given shell characters, relative URLs and any scheme other than http or
    /// https. For example, an https URL whose query contains '&amp;' is blanked, as is any file:
    /// URL.
    /// </summary>
    private static bool IsSafeBrowserUrl(string url, char[] shellChars) =>
        !url.Contains('"') &&
        url.IndexOfAny(shellChars) < 0 &&
        Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
        (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Shared by every command here; errors are always shown with a warning icon and an OK button.
    /// </summary>
    private static void ShowError(string title, string message) =>
        System.Windows.MessageBox.Show(message, title,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    public void LoadProfiles()
    {
        var profiles = _profileService.GetAllProfiles();

        // IsStartupProfile and IsActive are overwritten on every load from the config's
        // StartupProfileId and the service's active profile, replacing whatever values the
        // returned profiles carried.
        var startupId = _configManager.Settings.StartupProfileId;
        var activeId = _profileService.GetActiveProfile()?.Id;
        foreach (var profile in profiles)
        {
            profile.IsStartupProfile = startupId.HasValue && profile.Id == startupId.Value;
            profile.IsActive = activeId.HasValue && profile.Id == activeId.Value;
        }

        // A new collection is assigned, so the generated property raises its change notification
        // and the list rebinds.
        Profiles = new ObservableCollection<Profile>(profiles);
        ActiveProfile = _profileService.GetActiveProfile();
    }

    /// <summary>Refreshes the tray profile menu after a live profile change.</summary>
    private void RefreshHotkeysAndWidget()
    {
        // Does nothing when the main window is not a MainWindow, such as when no main window
        // exists yet.
        if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
            mainWindow.RefreshTrayProfileMenu();
    }

    /// <summary>
    /// Shows the update banner when an update is available, unless the
    /// user dismissed that exact version. The download link is validated
    /// against trusted hosts before it is exposed to the button handler.
    /// </summary>
    public void CheckForUpdate(UpdateCheckService updateService)
    {
        // The banner is hidden when there is no update or no version string to show.
        if (!updateService.UpdateAvailable || string.IsNullOrEmpty(updateService.LatestVersionString))
        {
            UpdateAvailable = false;
            return;
        }
        var dismissed = _configManager.Settings.DismissedUpdateVersion;
        // Exact string comparison, so dismissing one version still lets a different later version
        // show the banner.
        if (!string.IsNullOrEmpty(dismissed) && dismissed == updateService.LatestVersionString)
        {
            UpdateAvailable = false;
            return;
        }
        // A download URL rejected by IsTrustedDownloadUrl falls back to the releases page.
        _updateDownloadUrl = IsTrustedDownloadUrl(updateService.DownloadUrl)
            ? updateService.DownloadUrl!
            : AppLinks.ReleasesUrl;
        UpdateVersionText = $"SimSwitch v{updateService.LatestVersionString} is available";
        // While an update is downloading, the button keeps its progress text instead of being
        // reset.
        if (!IsUpdating)
            UpdateButtonText = updateService.CanInstallUpdate ? "Update now" : "Download";
        UpdateAvailable = true;
    }

    private static bool IsTrustedDownloadUrl(string? url)
    {
        // Only an absolute https URL whose host is listed in AppLinks.TrustedDownloadHosts,
        // compared without case, passes; http or any other host is rejected.
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && parsed.Scheme == Uri.UriSchemeHttps
            && AppLinks.TrustedDownloadHosts.Contains(parsed.Host, StringComparer.OrdinalIgnoreCase))
            return true;
        // Logged each time a URL is rejected, including when a caller checks it again.
        Log.Warning("Ignoring untrusted update download URL; falling back to releases page");
        return false;
    }

    [RelayCommand]
    private async Task DownloadUpdate()
    {
        // Ignores repeat clicks while a download or install is in progress.
        if (IsUpdating) return;

        var updateService = App.Services.GetRequiredService<UpdateCheckService>();
        // Without an installer that can be installed, the stored URL is checked again before it is
        // opened, and the releases page is used if it fails.
        if (!updateService.CanInstallUpdate)
        {
            // Nothing verified to install — hand off to a trusted site.
            if (!SimSwitch.App.Helpers.UrlLauncher.Open(
                    IsTrustedDownloadUrl(_updateDownloadUrl) ? _updateDownloadUrl : AppLinks.ReleasesUrl))
                Log.Warning("Failed to open update download page");
            return;
        }

        // Set directly rather than through ShowStatus, so this message is not cleared
        // automatically after 5 seconds.
        if (_profileSwitcher.IsSwitchInProgress)
        {
            StatusMessage = "Finish the current switch before updating.";
            return;
        }

        // IsUpdating is set before the try. The catch resets it, while on success it stays true
        // because the app hands off to the installer and exits.
        IsUpdating = true;
        try
        {
            UpdateButtonText = "Downloading…";
            // P0 formats the fraction as a whole percent; for example, 0.42 shows "Downloading
            // 42%".
            var progress = new Progress<double>(p => UpdateButtonText = $"Downloading {p:P0}");
            // CancellationToken.None is passed, so once started the download cannot be cancelled
            // from here.
            var installerPath = await updateService.DownloadVerifiedInstallerAsync(progress, CancellationToken.None);

            UpdateButtonText = "Installing…";
            // This instance exits itself rather than ask the user to quit first.
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.InstallUpdateAndExit(installerPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "One-click update failed");
            // Resetting the flag and button text lets the user retry the update.
            IsUpdating = false;
            UpdateButtonText = "Download";
            if (System.Windows.MessageBox.Show(
                    "The update couldn't be installed automatically:\n\n" + ex.Message + "\n\nOpen the download page instead?",
                    "SimSwitch update", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                == System.Windows.MessageBoxResult.Yes)
            {
                // The fallback page goes through the same URL check as the non-install path.
                SimSwitch.App.Helpers.UrlLauncher.Open(
                    IsTrustedDownloadUrl(_updateDownloadUrl) ? _updateDownloadUrl : AppLinks.ReleasesUrl);
            }
        }
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        var updateService = App.Services.GetRequiredService<UpdateCheckService>();
        // Only a non-empty version is stored and saved, but the banner is hidden either way.
        if (!string.IsNullOrEmpty(updateService.LatestVersionString))
        {
            _configManager.Settings.DismissedUpdateVersion = updateService.LatestVersionString;
            _configManager.Save();
        }
        UpdateAvailable = false;
    }
}
