/*
 * Backs the profile editor screen: it loads a stored profile, a copy of one, or a blank profile
 * into bindable properties and collections, lets the user change them through several picker
 * dialogs, and writes a new Profile through IProfileService on Save. Each load method sets
 * IsLoading, fills the fields, awaits LoadDropdownsAsync for the audio, power and USB lists, then
 * calls MarkClean and clears IsLoading, which enables SaveCommand. Edits are tracked by an
 * _isDirty flag plus a JSON snapshot of the row collections, and Cancel checks both before
 * discarding. Game-trigger moves between profiles are queued while picking and applied only after
 * a successful save.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimSwitch.Core.Configuration;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;
using SimSwitch.Core.Helpers;
using Serilog;
using SimSwitch.App.Helpers;
using Microsoft.Win32;

namespace SimSwitch.App.ViewModels;

public partial class ProfileEditorViewModel
    : ObservableObject
{
    private readonly IProfileService _profileService;
    private readonly IDisplayService _displayService;
    private readonly IProfileSwitcher _profileSwitcher;
    private readonly IAudioService _audioService;
    private readonly IPowerPlanService _powerPlanService;
    private readonly IProcessService _processService;
    private readonly IUsbDeviceService _usbDeviceService;
    /// <summary>
    /// Settings are written in two places: the USB toggle saves them immediately, and Save updates
    /// the startup profile id.
    /// </summary>
    private readonly ConfigManager _configManager;
    private readonly SimSwitch.App.Services.OnboardingService _onboardingService;
    /// <summary>
    /// Id the saved profile is stored under; new and duplicated profiles get a fresh Guid. The
    /// duplicate-name, hotkey and trigger-conflict checks skip any profile with this id.
    /// </summary>
    private Guid _profileId;
    /// <summary>
    /// True for new and duplicated profiles. Save then does not look up a stored copy, so
    /// CreatedAt, LastUsedAt, IconName and IsDefault keep the new Profile's defaults.
    /// </summary>
    private bool _isNew;
    /// <summary>
    /// Full list behind the kill-process picker. FilterProcesses only narrows it for display, so
    /// checked items hidden by the search text are still added by ConfirmProcessPick.
    /// </summary>
    private List<SelectableProcess> _allProcessItems = new();
    /// <summary>
    /// USB devices the profile disabled when it was loaded. A listed device starts ticked unless
    /// its VidPid appears here, compared case-insensitively.
    /// </summary>
    private List<UsbDeviceConfig> _loadedDevicesToDisable = new();
    /// <summary>
    /// Set by property handlers, collection changes and commands; only MarkClean clears it.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// JSON of the launch, kill and trigger rows taken in MarkClean. Comparing it with a fresh
    /// snapshot catches edits made inside rows, which raise no CollectionChanged.
    /// </summary>
    private string? _loadedRowsSnapshot;
    /// <summary>
    /// Profile that supplies audio, power and USB values when a device list failed to load and no
    /// stored copy is found. For a duplicate this is the source, so the copy keeps the source's
    /// values.
    /// </summary>
    private Profile? _fallbackProfile;
    /// <summary>
    /// Each flag is true only when its list loaded without an exception. Save uses the on-screen
    /// selection when the flag is true and the stored profile's value when it is false.
    /// </summary>
    private bool _audioLoaded;
    private bool _powerLoaded;
    private bool _usbLoaded;
    /// <summary>
    /// Trigger moves the user accepted in ConfirmGameTriggerPick. The other profile is changed only
    /// after this one saves, in ApplyPendingTriggerMoves.
    /// </summary>
    private readonly List<(Guid SourceProfileId, string ProcessName)> _pendingTriggerMoves = new();

    /// <summary>
    /// Invoked by Save only after both the profile and the startup setting are stored. Cancelled is
    /// invoked by Cancel once any discard prompt has been accepted.
    /// </summary>
    public Action? ProfileSaved { get; set; }
    public Action? Cancelled { get; set; }

    /// <summary>
    /// True from the start of each load until its MarkClean. CanSave reads it, and the attribute
    /// makes SaveCommand re-query whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _profileName = string.Empty;

    [ObservableProperty]
    private string _profileDescription = string.Empty;

    [ObservableProperty]
    private bool _isActiveProfile;

    [ObservableProperty]
    private DisplayConfiguration? _capturedDisplay;

    [ObservableProperty]
    private string _displayDescription = "No display layout captured";

    [ObservableProperty]
    private ObservableCollection<AudioDeviceInfo> _audioDevices = new();

    [ObservableProperty]
    private AudioDeviceInfo? _selectedAudioDevice;

    [ObservableProperty]
    private ObservableCollection<PowerPlanInfo> _powerPlans = new();

    [ObservableProperty]
    private PowerPlanInfo? _selectedPowerPlan;

    [ObservableProperty]
    private ObservableCollection<AppLaunchConfig> _appsToLaunch = new();

    [ObservableProperty]
    private ObservableCollection<ProcessKillConfig> _appsToKill = new();

    /// <summary>
    /// Default used before a profile is loaded; Save clamps the value to 0 to 30000 milliseconds.
    /// </summary>
    [ObservableProperty]
    private int _displaySettleDelayMs = 500;

    [ObservableProperty]
    private bool _showOnWidget;

    [ObservableProperty]
    private bool _isStartupProfile;

    [ObservableProperty]
    private string _editorTitle = "New Profile";

    [ObservableProperty]
    private bool _isFirstProfile;

    [ObservableProperty]
    private bool _isAppPickerOpen;

    private List<InstalledAppInfo> _allInstalledApps = new();

    [ObservableProperty]
    private ObservableCollection<InstalledAppInfo> _filteredApps = new();

    [ObservableProperty]
    private InstalledAppInfo? _selectedApp;

    [ObservableProperty]
    private string _appSearchText = string.Empty;

    [ObservableProperty]
    private bool _isProcessPickerOpen;

    [ObservableProperty]
    private ObservableCollection<SelectableProcess> _filteredProcesses = new();

    [ObservableProperty]
    private string _processSearchText = string.Empty;

    /// <summary>
    /// Mirrors the global EnableUsbManagement setting. Its change handler saves the settings at
    /// once, so LoadDropdownsAsync sets the backing field directly to avoid that write.
    /// </summary>
    [ObservableProperty]
    private bool _isUsbManagementEnabled;

    [ObservableProperty]
    private ObservableCollection<UsbDeviceSelectItem> _availableUsbDevices = new();

    [ObservableProperty]
    private ObservableCollection<WindowResizeRuleItem> _windowResizeRules = new();

    [ObservableProperty]
    private bool _isWindowResizePickerOpen;

    [ObservableProperty]
    private ObservableCollection<ResizePickerItem> _filteredResizeProcesses = new();

    [ObservableProperty]
    private ResizePickerItem? _selectedResizeProcess;

    [ObservableProperty]
    private string _resizeProcessSearchText = string.Empty;

    /// <summary>
    /// Raised when a non-empty search matches no item. In that case ConfirmResizeProcessPick uses
    /// the typed text as a custom process name.
    /// </summary>
    [ObservableProperty]
    private bool _showCustomProcessHint;

    private List<ResizePickerItem> _allResizePickerItems = new();

    [ObservableProperty]
    private bool _isMonitorPickerOpen;

    [ObservableProperty]
    private ObservableCollection<MonitorSelectItem> _availableMonitors = new();

    /// <summary>
    /// Rule the open monitor picker edits; OpenMonitorPicker sets it and ConfirmMonitorPick reads
    /// it.
    /// </summary>
    private WindowResizeRuleItem? _monitorPickerTargetRule;

    [ObservableProperty]
    private ObservableCollection<GameTriggerConfig> _gameTriggers = new();

    [ObservableProperty]
    private bool _isGameTriggerPickerOpen;

    [ObservableProperty]
    private ObservableCollection<ResizePickerItem> _filteredGameTriggerProcesses = new();

    [ObservableProperty]
    private ResizePickerItem? _selectedGameTriggerProcess;

    [ObservableProperty]
    private string _gameTriggerSearchText = string.Empty;

    [ObservableProperty]
    private bool _showGameTriggerCustomHint;

    // Lets a user create a window resize rule alongside a game trigger straight
    // from the picker dialog - tick the box and the game is added as both a game
    // trigger and a window resize rule.
    [ObservableProperty]
    private bool _alsoCreateResizeRule;

    /// <summary>
    /// True when the profile already has at least one resize rule, whose first entry
    /// ConfirmGameTriggerPick copies as a template. It also sets the default of
    /// AlsoCreateResizeRule each time the picker opens.
    /// </summary>
    [ObservableProperty]
    private bool _hasResizeRuleTemplate;

    /// <summary>
    /// Full game-trigger picker list. ConfirmGameTriggerPick reads IsSelected from this list, not
    /// the filtered view, so checked items hidden by the search are still added.
    /// </summary>
    private List<ResizePickerItem> _allGameTriggerPickerItems = new();

    [ObservableProperty]
    private string? _hotkeyText;

    [ObservableProperty]
    private bool _isRecordingHotkey;

    /// <summary>
    /// Shows validation, capture and load problems. It is cleared at the start of Save and whenever
    /// the name or hotkey changes.
    /// </summary>
    [ObservableProperty]
    private string? _saveError;

    public ProfileEditorViewModel(
        IProfileService profileService,
        IDisplayService displayService,
        IProfileSwitcher profileSwitcher,
        IAudioService audioService,
        IPowerPlanService powerPlanService,
        IProcessService processService,
        IUsbDeviceService usbDeviceService,
        ConfigManager configManager,
        SimSwitch.App.Services.OnboardingService onboardingService)
    {
        _profileService = profileService;
        _displayService = displayService;
        _profileSwitcher = profileSwitcher;
        _audioService = audioService;
        _powerPlanService = powerPlanService;
        _processService = processService;
        _usbDeviceService = usbDeviceService;
        _configManager = configManager;
        _onboardingService = onboardingService;

        // Initial bindings (collections already exist at construction).
        RewireCollection(null, AppsToLaunch);
        RewireCollection(null, AppsToKill);
        RewireCollection(null, GameTriggers);
        RewireCollection(null, WindowResizeRules);
    }

    /// <summary>
    /// Moves the CollectionChanged subscription from a replaced collection to its replacement, so
    /// adds and removes on whichever instance is bound mark the editor dirty. Either argument may
    /// be null.
    /// </summary>
    private void RewireCollection(System.Collections.Specialized.INotifyCollectionChanged? oldValue,
        System.Collections.Specialized.INotifyCollectionChanged? newValue)
    {
        if (oldValue != null)
        {
            oldValue.CollectionChanged -= OnEditedCollectionChanged;
        }

        if (newValue != null)
        {
            newValue.CollectionChanged += OnEditedCollectionChanged;
        }

        // A replaced collection is always a data change.
        _isDirty = true;
    }

    /// <summary>
    /// Any add, remove, move or reset on a watched row collection counts as an edit.
    /// </summary>
    private void OnEditedCollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        _isDirty = true;
    }

    /// <summary>
    /// Serializes the editable row collections; JSON text is the comparable form.
    /// </summary>
    private string TakeRowsSnapshot()
    {
        // A change to any serialized row property gives different text. WindowResizeRules is not
        // part of the snapshot; edits to it count only through _isDirty.
        return System.Text.Json.JsonSerializer.Serialize(new { AppsToLaunch, AppsToKill, GameTriggers });
    }

    /// <summary>
    /// Sets the baseline at the end of each load, after every assignment that set _isDirty, so only
    /// later edits count.
    /// </summary>
    private void MarkClean()
    {
        _isDirty = false;
        _loadedRowsSnapshot = TakeRowsSnapshot();
    }

    /// <summary>
    /// Example: changing only the Arguments of a launch row leaves _isDirty false but changes the
    /// JSON, so this returns true. Before the first MarkClean the snapshot is null and always
    /// differs.
    /// </summary>
    private bool HasUnsavedChanges => _isDirty || _loadedRowsSnapshot != TakeRowsSnapshot();

    /// <summary>
    /// Clearing SaveError removes a stale validation message as soon as the name is edited.
    /// </summary>
    partial void OnProfileNameChanged(string value)
    {
        SaveError = null;
        _isDirty = true;
    }

    partial void OnProfileDescriptionChanged(string value)
    {
        _isDirty = true;
    }

    partial void OnSelectedAudioDeviceChanged(AudioDeviceInfo? value)
    {
        _isDirty = true;
    }

    partial void OnSelectedPowerPlanChanged(PowerPlanInfo? value)
    {
        _isDirty = true;
    }

    partial void OnAppsToLaunchChanged(ObservableCollection<AppLaunchConfig>? oldValue,
        ObservableCollection<AppLaunchConfig> newValue)
    {
        RewireCollection(oldValue, newValue);
    }

    partial void OnAppsToKillChanged(ObservableCollection<ProcessKillConfig>? oldValue,
        ObservableCollection<ProcessKillConfig> newValue)
    {
        RewireCollection(oldValue, newValue);
    }

    partial void OnDisplaySettleDelayMsChanged(int value)
    {
        _isDirty = true;
    }

    partial void OnShowOnWidgetChanged(bool value)
    {
        _isDirty = true;
    }

    partial void OnIsStartupProfileChanged(bool value)
    {
        _isDirty = true;
    }

    /// <summary>
    /// Each filter runs on every change to its search box; the commands that open the pickers also
    /// call the filters directly.
    /// </summary>
    partial void OnAppSearchTextChanged(string value)
    {
        FilterApps(value);
    }

    partial void OnProcessSearchTextChanged(string value)
    {
        FilterProcesses(value);
    }

    /// <summary>
    /// Unlike other fields, this toggle writes the global setting immediately rather than on Save.
    /// Turning it on enumerates devices; turning it off empties the list, and Save then keeps the
    /// stored USB lists.
    /// </summary>
    partial void OnIsUsbManagementEnabledChanged(bool value)
    {
        _configManager.Settings.EnableUsbManagement = value;
        _configManager.Save();
        if (value)
        {
            RefreshUsbDevices();
            return;
        }

        AvailableUsbDevices = new ObservableCollection<UsbDeviceSelectItem>();
    }

    partial void OnWindowResizeRulesChanged(ObservableCollection<WindowResizeRuleItem>? oldValue,
        ObservableCollection<WindowResizeRuleItem> newValue)
    {
        RewireCollection(oldValue, newValue);
    }

    partial void OnResizeProcessSearchTextChanged(string value)
    {
        FilterResizePickerItems(value);
    }

    partial void OnGameTriggersChanged(ObservableCollection<GameTriggerConfig>? oldValue,
        ObservableCollection<GameTriggerConfig> newValue)
    {
        RewireCollection(oldValue, newValue);
    }

    partial void OnGameTriggerSearchTextChanged(string value)
    {
        FilterGameTriggerItems(value);
    }

    partial void OnHotkeyTextChanged(string? value)
    {
        SaveError = null;
        _isDirty = true;
    }

    /// <summary>
    /// Rebuilds the bound list from the full scan, matching display name or path
    /// case-insensitively. The current selection is kept only if it is still visible, so
    /// ConfirmAppPick never adds a hidden app.
    /// </summary>
    private void FilterApps(string filter)
    {
        var selectedApp = SelectedApp;
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allInstalledApps
            : _allInstalledApps.Where(a =>
                a.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                a.ExecutablePath.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        FilteredApps = new ObservableCollection<InstalledAppInfo>(filtered);
        SelectedApp = selectedApp != null && filtered.Contains(selectedApp) ? selectedApp : null;
    }

    /// <summary>
    /// Same narrowing for the kill-process picker, by name only. The checked state lives on each
    /// SelectableProcess, so it survives filtering.
    /// </summary>
    private void FilterProcesses(string filter)
    {
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allProcessItems
            : _allProcessItems.Where(p => p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        FilteredProcesses = new ObservableCollection<SelectableProcess>(filtered);
    }

    [RelayCommand]
    private async Task CaptureCurrentDisplayLayout()
    {
        // Refuses to capture while a switch or display change is running, because the layout read
        // then could be an intermediate state.
        if (_profileSwitcher.IsSwitchInProgress || _displayService.IsDisplayOperationInProgress)
        {
            SaveError = "A profile switch or display change is in progress. Wait for it to finish, then capture again.";
            return;
        }

        try
        {
            // The capture runs on a thread-pool thread so the UI stays responsive; the assignments
            // after the await run back on the calling context.
            var config = await Task.Run(() => _displayService.CaptureCurrentState());
            CapturedDisplay = config;
            DisplayDescription = config.Description ?? "Display layout captured";
            SaveError = null;
            _isDirty = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Display layout capture failed");
            SaveError = $"Display layout not captured: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task CaptureWindowLayout()
    {
        // Confirmation is asked only when there is a list to replace; declining leaves the list
        // untouched.
        if (AppsToLaunch.Count > 0 &&
            !Views.ConfirmDialog.Show(
                "Capture Window Layout",
                "This replaces the apps-to-launch list with the windows that are open right now.\n\nArguments, delays and options are kept for apps that are still open; apps that aren't open will be removed.",
                "Capture"))
            return;

        List<AppLaunchConfig> captured;
        try
        {
            captured = await Task.Run(() => WindowLayoutHelper.CaptureCurrentWindowLayout());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Window layout capture failed");
            SaveError = $"Window layout not captured: {ex.Message}";
            return;
        }

        // An empty capture leaves the existing list unchanged instead of clearing it.
        if (captured.Count == 0)
            return;

        // Preserve per-app settings for apps already in the list.
        foreach (var app in captured)
        {
            // Rows are matched by executable path, ignoring case. The captured window geometry is
            // kept while the user's launch options carry over, and a blank stored display name
            // does not overwrite the captured one.
            var existing = AppsToLaunch.FirstOrDefault(a =>
                a.ExecutablePath.Equals(app.ExecutablePath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                app.Arguments = existing.Arguments;
                app.BrowserUrl = existing.BrowserUrl;
                app.DelayMs = existing.DelayMs;
                app.WaitForExit = existing.WaitForExit;
                app.ContinuousReposition = existing.ContinuousReposition;
                if (!string.IsNullOrWhiteSpace(existing.DisplayName))
                    app.DisplayName = existing.DisplayName;
            }
        }

        // Replacing the collection runs OnAppsToLaunchChanged, which moves the change subscription
        // to the new list.
        AppsToLaunch = new ObservableCollection<AppLaunchConfig>(captured);
        _isDirty = true;
    }

    [RelayCommand]
    private async Task AddAppToLaunch()
    {
        // Installed applications are rescanned each time the picker opens.
        _allInstalledApps = await InstalledAppScanner.GetInstalledApplicationsAsync();
        AppSearchText = string.Empty;
        // Called explicitly because setting AppSearchText to the empty string raises no change
        // when it is already empty, and the new scan still has to reach FilteredApps.
        FilterApps(string.Empty);
        SelectedApp = null;
        IsAppPickerOpen = true;
    }

    [RelayCommand]
    private void ConfirmAppPick()
    {
        // Skips an app whose path is already listed, compared case-insensitively; the picker
        // closes either way.
        if (SelectedApp != null &&
            !AppsToLaunch.Any(a => a.ExecutablePath.Equals(SelectedApp.ExecutablePath, StringComparison.OrdinalIgnoreCase)))
        {
            AppsToLaunch.Add(new AppLaunchConfig
            {
                ExecutablePath = SelectedApp.ExecutablePath,
                DisplayName = SelectedApp.DisplayName
            });
        }
        IsAppPickerOpen = false;
    }

    [RelayCommand]
    private void CancelAppPick()
    {
        IsAppPickerOpen = false;
    }

    [RelayCommand]
    private void BrowseForApp()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*",
            Title = "Select application to launch"
        };

        // A file chosen in the dialog is added with its file name, minus the extension, as the
        // display name.
        if (dialog.ShowDialog() == true)
        {
            AppsToLaunch.Add(new AppLaunchConfig
            {
                ExecutablePath = dialog.FileName,
                DisplayName = Path.GetFileNameWithoutExtension(dialog.FileName)
            });
        }

        IsAppPickerOpen = false;
    }

    [RelayCommand]
    private void RemoveAppToLaunch(AppLaunchConfig config)
    {
        if (config != null)
            AppsToLaunch.Remove(config);
    }

    [RelayCommand]
    private void AddAppToKill()
    {
        // Each open lists the running processes afresh, with nothing checked.
        _allProcessItems = _processService.GetRunningProcessNames()
            .Select(p => new SelectableProcess(p, false))
            .ToList();
        ProcessSearchText = string.Empty;
        FilterProcesses(string.Empty);
        IsProcessPickerOpen = true;
    }

    [RelayCommand]
    private void ConfirmProcessPick()
    {
        // Adds every checked process not already listed, ignoring case. ToList takes the selection
        // before AppsToKill changes.
        foreach (var proc in _allProcessItems.Where(p => p.IsSelected).ToList())
        {
            if (!AppsToKill.Any(a => a.ProcessName.Equals(proc.Name, StringComparison.OrdinalIgnoreCase)))
            {
                AppsToKill.Add(new ProcessKillConfig
                {
                    ProcessName = proc.Name,
                    DisplayName = proc.Name
                });
            }
        }
        IsProcessPickerOpen = false;
    }

    [RelayCommand]
    private void CancelProcessPick()
    {
        IsProcessPickerOpen = false;
    }

    [RelayCommand]
    private void RemoveAppToKill(ProcessKillConfig config)
    {
        if (config != null)
            AppsToKill.Remove(config);
    }

    /// <summary>
    /// Filters by display or process name, keeps the selection only if it is still visible, and
    /// raises the custom hint when the text matches nothing.
    /// </summary>
    private void FilterResizePickerItems(string filter)
    {
        var selectedItem = SelectedResizeProcess;
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allResizePickerItems
            : _allResizePickerItems.Where(i =>
                i.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                i.ProcessName.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        FilteredResizeProcesses = new ObservableCollection<ResizePickerItem>(filtered);
        SelectedResizeProcess = selectedItem != null && filtered.Contains(selectedItem) ? selectedItem : null;
        ShowCustomProcessHint = !string.IsNullOrWhiteSpace(filter) && filtered.Count == 0;
    }

    [RelayCommand]
    private async Task AddWindowResizeRule()
    {
        // Builds one picker entry per process name, case-insensitively. Installed apps go in
        // first, so their display names and paths win, followed by running processes with no
        // installed match.
        var installedApps = await InstalledAppScanner.GetInstalledApplicationsAsync();
        var runningProcesses = _processService.GetRunningProcessNames();
        var runningSet = new HashSet<string>(runningProcesses, StringComparer.OrdinalIgnoreCase);

        var itemDict = new Dictionary<string, ResizePickerItem>(StringComparer.OrdinalIgnoreCase);

        // Add installed apps
        foreach (var app in installedApps)
        {
            var processName = Path.GetFileNameWithoutExtension(app.ExecutablePath);
            // Keyed by file name without extension, so C:\Games\Sim\MSFS.exe becomes MSFS; a later
            // installed app with the same name is skipped.
            if (!string.IsNullOrWhiteSpace(processName) && !itemDict.ContainsKey(processName))
            {
                itemDict[processName] = new ResizePickerItem
                {
                    DisplayName = app.DisplayName,
                    ProcessName = processName,
                    IsRunning = runningSet.Contains(processName),
                    ExecutablePath = app.ExecutablePath
                };
            }
        }

        // Add running processes not covered by installed apps
        foreach (var proc in runningProcesses)
        {
            if (!itemDict.ContainsKey(proc))
            {
                string? exePath = null;
                Process[]? processes = null;
                try
                {
                    // The executable path comes from the first process with that name. Reading
                    // MainModule can throw for processes this app cannot inspect; the path then
                    // stays null. The finally block disposes every handle whether or not the
                    // lookup failed.
                    processes = Process.GetProcessesByName(proc);
                    exePath = processes.FirstOrDefault()?.MainModule?.FileName;
                }
                catch { }
                finally
                {
                    if (processes != null)
                    {
                        foreach (var p in processes)
                            p.Dispose();
                    }
                }

                itemDict[proc] = new ResizePickerItem
                {
                    DisplayName = proc,
                    ProcessName = proc,
                    IsRunning = true,
                    ExecutablePath = exePath
                };
            }
        }

        // Sort: running first, then by display name
        _allResizePickerItems = itemDict.Values
            .OrderByDescending(i => i.IsRunning)
            .ThenBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Resets the search and calls the filter directly for the same reason as in
        // AddAppToLaunch, then clears any selection left from an earlier open.
        ResizeProcessSearchText = string.Empty;
        FilterResizePickerItems(string.Empty);
        SelectedResizeProcess = null;
        IsWindowResizePickerOpen = true;
    }

    [RelayCommand]
    private void ConfirmResizeProcessPick()
    {
        string? processName;
        string? displayName;

        // A selected list item comes first. Otherwise the trimmed search text becomes a custom
        // process name with no executable path. With neither, nothing is added and the picker just
        // closes.
        if (SelectedResizeProcess != null)
        {
            processName = SelectedResizeProcess.ProcessName;
            displayName = SelectedResizeProcess.DisplayName;
        }
        else if (!string.IsNullOrWhiteSpace(ResizeProcessSearchText))
        {
            processName = ResizeProcessSearchText.Trim();
            displayName = processName;
        }
        else
        {
            processName = null;
            displayName = null;
        }

        if (!string.IsNullOrWhiteSpace(processName))
        {
            // Same .exe-suffix normalization as the game-trigger path: on .NET 6+,
            // Path.GetFileNameWithoutExtension("MSFS2024.exe") returns "MSFS2024"
            // already, so this is defensive against a custom typed value or any
            // future caller that doesn't use GetFileNameWithoutExtension.
            if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                processName = processName[..^4];

            // One rule per process name, ignoring case; a duplicate pick is dropped without a
            // message.
            if (!WindowResizeRules.Any(r => r.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
            {
                var rule = new WindowResizeRuleItem
                {
                    ProcessName = processName,
                    DisplayName = displayName ?? processName,
                    ExecutablePath = SelectedResizeProcess?.ExecutablePath
                };
                // Auto-position to the left of monitors matching the preset
                AutoPositionFromPreset(rule);
                // Subscribed so later edits to the rule mark the editor dirty and preset changes
                // re-run AutoPositionFromPreset.
                rule.PropertyChanged += OnResizeRulePropertyChanged;
                WindowResizeRules.Add(rule);
                _isDirty = true;
            }
        }

        IsWindowResizePickerOpen = false;
    }

    [RelayCommand]
    private void CancelResizeProcessPick()
    {
        IsWindowResizePickerOpen = false;
    }

    [RelayCommand]
    private void RemoveWindowResizeRule(WindowResizeRuleItem item)
    {
        if (item != null)
        {
            // Unsubscribing stops a removed rule from marking the editor dirty or being
            // repositioned.
            item.PropertyChanged -= OnResizeRulePropertyChanged;
            WindowResizeRules.Remove(item);
            _isDirty = true;
        }
    }

    [RelayCommand]
    private void OpenMonitorPicker(WindowResizeRuleItem rule)
    {
        if (rule == null)
            return;

        _monitorPickerTargetRule = rule;

        // Prefers the profile's captured layout so the picker matches the displays the profile
        // applies; otherwise it uses the monitors attached now.
        var monitors = CapturedDisplay?.Monitors;
        if (monitors == null || monitors.Count == 0)
        {
            try
            {
                monitors = _displayService.GetCurrentMonitors();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not list current monitors");
                SaveError = $"Could not list monitors: {ex.Message}";
                return;
            }
        }

        // The rule's rectangle, used to pre-tick monitors that lie wholly inside it.
        var ruleLeft = rule.X;
        var ruleTop = rule.Y;
        var ruleRight = rule.X + rule.Width;
        var ruleBottom = rule.Y + rule.Height;

        // Monitors are listed left to right, then top to bottom. Example: a rule at 0,0 sized
        // 5760x1080 pre-ticks a 1920x1080 monitor at 1920,0, because that monitor's right edge of
        // 3840 is within 5760. A rule with zero width or height pre-ticks none.
        var items = monitors
            .OrderBy(m => m.PositionX)
            .ThenBy(m => m.PositionY)
            .Select(m => new MonitorSelectItem
            {
                FriendlyName = m.FriendlyName ?? "Unknown",
                ResolutionWidth = m.ResolutionWidth,
                ResolutionHeight = m.ResolutionHeight,
                PositionX = m.PositionX,
                PositionY = m.PositionY,
                IsPrimary = m.IsPrimary,
                IsSelected = rule.Width > 0 && rule.Height > 0 &&
                             m.PositionX >= ruleLeft &&
                             m.PositionY >= ruleTop &&
                             m.PositionX + m.ResolutionWidth <= ruleRight &&
                             m.PositionY + m.ResolutionHeight <= ruleBottom,
            })
            .ToList();

        AvailableMonitors = new ObservableCollection<MonitorSelectItem>(items);
        IsMonitorPickerOpen = true;
    }

    [RelayCommand]
    private void ConfirmMonitorPick()
    {
        if (_monitorPickerTargetRule == null)
            return;

        var selected = AvailableMonitors.Where(m => m.IsSelected).ToList();
        // Confirming with nothing ticked closes the picker and leaves the rule unchanged.
        if (selected.Count == 0)
        {
            IsMonitorPickerOpen = false;
            return;
        }

        // The rule becomes the bounding box of the ticked monitors. Example: 1920x1080 at 0,0 and
        // 2560x1440 at 1920,0 give X 0, Y 0, Width 4480 and Height 1440.
        var minX = selected.Min(m => m.PositionX);
        var minY = selected.Min(m => m.PositionY);
        var maxX = selected.Max(m => m.PositionX + m.ResolutionWidth);
        var maxY = selected.Max(m => m.PositionY + m.ResolutionHeight);

        _monitorPickerTargetRule.X = minX;
        _monitorPickerTargetRule.Y = minY;
        _monitorPickerTargetRule.Width = maxX - minX;
        _monitorPickerTargetRule.Height = maxY - minY;
        // The rule is marked Custom. AutoPositionFromPreset returns early for a preset named
        // Custom, so the bounding box is not moved afterwards.
        _monitorPickerTargetRule.SelectedPreset = WindowResizePreset.All.First(p => p.Name == "Custom");
        _monitorPickerTargetRule.IsCustom = true;
        _isDirty = true;

        IsMonitorPickerOpen = false;
    }

    [RelayCommand]
    private void CancelMonitorPick()
    {
        IsMonitorPickerOpen = false;
    }

    /// <summary>
    /// Filters the same way as the resize picker but leaves the selection alone, because triggers
    /// are chosen by ticking items.
    /// </summary>
    private void FilterGameTriggerItems(string filter)
    {
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allGameTriggerPickerItems
            : _allGameTriggerPickerItems.Where(i =>
                i.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                i.ProcessName.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        FilteredGameTriggerProcesses = new ObservableCollection<ResizePickerItem>(filtered);
        ShowGameTriggerCustomHint = !string.IsNullOrWhiteSpace(filter) && filtered.Count == 0;
    }

    [RelayCommand]
    private async Task AddGameTrigger()
    {
        // Builds the trigger picker list the same way as AddWindowResizeRule, except that
        // running-only processes get no executable path.
        var installedApps = await InstalledAppScanner.GetInstalledApplicationsAsync();
        var runningProcesses = _processService.GetRunningProcessNames();
        var runningSet = new HashSet<string>(runningProcesses, StringComparer.OrdinalIgnoreCase);

        // Start with installed apps (key = process name extracted from exe path), then
        // backfill any running process not covered by the installed-app scan.
        var itemDict = new Dictionary<string, ResizePickerItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in installedApps)
        {
            var processName = Path.GetFileNameWithoutExtension(app.ExecutablePath);
            if (!string.IsNullOrWhiteSpace(processName) && !itemDict.ContainsKey(processName))
            {
                itemDict[processName] = new ResizePickerItem
                {
                    DisplayName = app.DisplayName,
                    ProcessName = processName,
                    IsRunning = runningSet.Contains(processName),
                    ExecutablePath = app.ExecutablePath
                };
            }
        }

        foreach (var proc in runningProcesses)
        {
            if (!itemDict.ContainsKey(proc))
            {
                itemDict[proc] = new ResizePickerItem
                {
                    DisplayName = proc,
                    ProcessName = proc,
                    IsRunning = true
                };
            }
        }

        _allGameTriggerPickerItems = itemDict.Values
            .OrderByDescending(i => i.IsRunning)
            .ThenBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        GameTriggerSearchText = string.Empty;
        FilterGameTriggerItems(string.Empty);
        SelectedGameTriggerProcess = null;
        // The option to also create a resize rule is offered, and pre-ticked, only when a rule
        // exists to copy.
        HasResizeRuleTemplate = WindowResizeRules.Count > 0;
        AlsoCreateResizeRule = HasResizeRuleTemplate;
        IsGameTriggerPickerOpen = true;
    }

    [RelayCommand]
    private void ConfirmGameTriggerPick()
    {
        // Support multi-select: confirm every checked item. If nothing is checked but the
        // search box contains a name, fall back to that single custom value.
        var selected = _allGameTriggerPickerItems.Where(i => i.IsSelected).ToList();

        // Typed fallback: for example, "MSFS.exe" becomes the custom name "MSFS". The custom entry
        // has no executable path, so a mirrored resize rule gets none.
        if (selected.Count == 0 && !string.IsNullOrWhiteSpace(GameTriggerSearchText))
        {
            var custom = GameTriggerSearchText.Trim();
            if (custom.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                custom = custom[..^4];
            selected.Add(new ResizePickerItem { DisplayName = custom, ProcessName = custom });
        }

        // Load other profiles once to detect conflicts.
        var otherProfiles = _profileService.GetAllProfiles();

        foreach (var item in selected)
        {
            var processName = item.ProcessName;
            var displayName = item.DisplayName;
            var executablePath = item.ExecutablePath;

            // Blank names are skipped. The .exe strip below covers any selected item whose name
            // still ends in .exe.
            if (string.IsNullOrWhiteSpace(processName))
                continue;

            if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                processName = processName[..^4];

            // A name already among this profile's triggers is skipped without a prompt.
            if (GameTriggers.Any(t => t.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Check for conflicts with other profiles
            var conflictingProfile = otherProfiles.FirstOrDefault(p =>
                p.Id != _profileId &&
                p.GameTriggers.Any(t => t.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)));

            // Another profile already has this trigger, so the user can move it here or skip it.
            // Excluding _profileId ignores the stored copy of this same profile.
            if (conflictingProfile != null)
            {
                const string title = "Game Trigger Conflict";
                var message = $"\"{displayName ?? processName}\" is already a game trigger in profile " +
                              $"\"{conflictingProfile.Name}\".\n\n" +
                              $"Move it to this profile instead? It will be removed from \"{conflictingProfile.Name}\".";

                if (!Views.ConfirmDialog.Show(title, message, "Move"))
                    continue;

                // The move is only recorded here. The other profile is changed after a successful
                // Save, and only if the trigger is still in the saved list.
                _pendingTriggerMoves.Add((conflictingProfile.Id, processName));
            }
            else
            {
                // Check whether another profile detects this process via its window resize rules
                var autoResizeProfile = otherProfiles.FirstOrDefault(p =>
                    p.Id != _profileId &&
                    p.WindowResizeRules.Any(r =>
                        !string.IsNullOrEmpty(r.ResolvedProcessName) &&
                        r.ResolvedProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)));

                // Weaker conflict: no other profile has the trigger, but one matches the process
                // through a resize rule's ResolvedProcessName. The user can add it anyway or skip
                // it.
                if (autoResizeProfile != null)
                {
                    const string title = "Possible Conflict";
                    var message = $"\"{displayName ?? processName}\" was auto-detected as a game process in profile " +
                                  $"\"{autoResizeProfile.Name}\" (via window resize rules).\n\n" +
                                  $"Adding it here may cause conflicts with auto-switching. Continue anyway?";

                    if (!Views.ConfirmDialog.Show(title, message, "Add Anyway"))
                        continue;
                }
            }

            // The display name falls back to the process name for custom entries that have none.
            GameTriggers.Add(new GameTriggerConfig
            {
                ProcessName = processName,
                DisplayName = displayName ?? processName
            });

            // Optionally mirror the first existing resize rule for this game
            if (AlsoCreateResizeRule && WindowResizeRules.Count > 0 &&
                !WindowResizeRules.Any(r => r.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
            {
                // Copies the first rule's geometry, border, preset and reapply settings under this
                // game's name and path. This is skipped when a rule for the game already exists.
                var template = WindowResizeRules[0];
                var newRule = new WindowResizeRuleItem
                {
                    ProcessName = processName,
                    DisplayName = displayName ?? processName,
                    ExecutablePath = executablePath,
                    Width = template.Width,
                    Height = template.Height,
                    X = template.X,
                    Y = template.Y,
                    RemoveBorders = template.RemoveBorders,
                    SelectedPreset = template.SelectedPreset,
                    IsCustom = template.IsCustom,
                    StartupDelaySeconds = template.StartupDelaySeconds,
                    EnableReapply = template.EnableReapply,
                    ReapplyIntervalMs = template.ReapplyIntervalMs
                };
                // Subscribed like rules added directly, so later edits to the copy mark the editor
                // dirty.
                newRule.PropertyChanged += OnResizeRulePropertyChanged;
                WindowResizeRules.Add(newRule);
            }

            _isDirty = true;
        }

        IsGameTriggerPickerOpen = false;
    }

    [RelayCommand]
    private void CancelGameTriggerPick()
    {
        IsGameTriggerPickerOpen = false;
    }

    [RelayCommand]
    private void RemoveGameTrigger(GameTriggerConfig config)
    {
        if (config != null)
        {
            // Any queued move for this name stays queued, but ApplyPendingTriggerMoves ignores
            // names that are missing from the saved triggers.
            GameTriggers.Remove(config);
            _isDirty = true;
        }
    }

    private void OnResizeRulePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any property change on a rule is an edit; a preset change also moves the rule onto
        // matching monitors.
        _isDirty = true;
        if (e.PropertyName == nameof(WindowResizeRuleItem.SelectedPreset) && sender is WindowResizeRuleItem rule)
        {
            AutoPositionFromPreset(rule);
        }
    }

    /// <summary>
    /// Needed after loading, because assigning a new collection hooks only CollectionChanged and
    /// not each rule's own PropertyChanged.
    /// </summary>
    private void WireResizeRuleEvents(IEnumerable<WindowResizeRuleItem> rules)
    {
        foreach (var rule in rules)
            rule.PropertyChanged += OnResizeRulePropertyChanged;
    }

    /// <summary>
    /// Moves the rule's X and Y, never its size, to the leftmost group of monitors whose resolution
    /// matches one slice of the preset.
    /// </summary>
    private void AutoPositionFromPreset(WindowResizeRuleItem rule)
    {
        var preset = rule.SelectedPreset;
        // Custom presets and a MonitorCount of zero are left alone; the zero check also prevents a
        // division by zero below.
        if (preset == null || preset.Name == "Custom" || preset.MonitorCount == 0)
            return;

        // Only the captured layout is consulted; with no captured layout the rule keeps its
        // position.
        var monitors = CapturedDisplay?.Monitors;
        if (monitors == null || monitors.Count == 0)
            return;

        // Example: a 5760x1080 preset for 3 monitors needs three 1920x1080 monitors. The three
        // leftmost such monitors are taken, and X and Y become their smallest positions.
        var perMonitorW = preset.Width / preset.MonitorCount;
        var perMonitorH = preset.Height;
        var matching = monitors
            .Where(m => m.ResolutionWidth == perMonitorW && m.ResolutionHeight == perMonitorH)
            .OrderBy(m => m.PositionX)
            .ThenBy(m => m.PositionY)
            .Take(preset.MonitorCount)
            .ToList();

        // With too few matching monitors the rule is left unchanged.
        if (matching.Count < preset.MonitorCount)
            return;

        rule.X = matching.Min(m => m.PositionX);
        rule.Y = matching.Min(m => m.PositionY);
    }

    [RelayCommand]
    private void RecordHotkey() => IsRecordingHotkey = true;

    [RelayCommand]
    private void ClearHotkey()
    {
        // Clearing also ends recording; a null HotkeyText skips hotkey validation in Save.
        HotkeyText = null;
        IsRecordingHotkey = false;
    }

    [RelayCommand]
    private void RefreshUsbDevices()
    {
        try
        {
            // Ticks are recomputed from the devices disabled when the profile was loaded, so a
            // refresh resets any unsaved ticks.
            var devices = _usbDeviceService.GetUsbDevices();
            AvailableUsbDevices = new ObservableCollection<UsbDeviceSelectItem>(
                devices.Select(d => new UsbDeviceSelectItem(d, !_loadedDevicesToDisable.Any(c =>
                    c.VidPid.Equals(d.VidPid, StringComparison.OrdinalIgnoreCase)))));
            // Lets Save build the USB lists from the on-screen ticks.
            _usbLoaded = true;
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and _usbLoaded cleared, so Save keeps the stored USB
            // lists instead of saving an empty selection.
            Log.Warning(ex, "Failed to enumerate USB devices");
            AvailableUsbDevices = new ObservableCollection<UsbDeviceSelectItem>();
            _usbLoaded = false;
        }
    }

    private bool CanSave() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Never persist placeholder defaults while loading.
        if (IsLoading)
            return;

        SaveError = null;

        // Validate profile name
        var trimmedName = ProfileName?.Trim() ?? string.Empty;
        // Checks run in order: name rules, then duplicate name, then hotkey. The first failure
        // sets SaveError and returns before anything is written.
        if (!ProfileNameValidator.IsValid(trimmedName, out var nameError))
        {
            SaveError = nameError;
            return;
        }

        // Check for duplicate name (excluding self if editing)
        var existing = _profileService.GetAllProfiles();
        // Compared case-insensitively against the trimmed name, so "racing" clashes with an
        // existing "Racing". This profile's own stored copy is excluded by id.
        var duplicate = existing.FirstOrDefault(p =>
            p.Name.Equals(trimmedName, StringComparison.OrdinalIgnoreCase) && p.Id != _profileId);
        if (duplicate != null)
        {
            SaveError = $"A profile named \"{duplicate.Name}\" already exists.";
            return;
        }

        // Validate the global hotkey before overwriting the profile.
        if (!string.IsNullOrWhiteSpace(HotkeyText))
        {
            // A non-empty hotkey must parse; a null or blank one is saved as it is and skips both
            // checks.
            if (!Services.GlobalHotkeyService.TryParseHotkey(HotkeyText, out uint mods, out uint vk))
            {
                SaveError = $"Hotkey \"{HotkeyText}\" is not valid. Use Ctrl, Alt or Win plus a key.";
                return;
            }
            // Compares the parsed modifier and key values, not the text, so any two strings that
            // parse to the same pair clash. Stored hotkeys that fail to parse are ignored.
            var clash = existing.FirstOrDefault(p => p.Id != _profileId &&
                !string.IsNullOrWhiteSpace(p.GlobalHotkey) &&
                Services.GlobalHotkeyService.TryParseHotkey(p.GlobalHotkey!, out var m, out var v) &&
                m == mods && v == vk);
            if (clash != null)
            {
                SaveError = $"Hotkey \"{HotkeyText}\" is already used by \"{clash.Name}\".";
                return;
            }
        }

        // For an existing profile the stored copy is read again now. If it is gone, or the profile
        // is new, the profile the editor was loaded from is used instead, or null for a blank new
        // profile.
        var currentProfile = _isNew ? null : _profileService.GetProfile(_profileId);
        var storedProfile = currentProfile ?? _fallbackProfile;

        // Save builds a new Profile object instead of changing a loaded one. Ticked USB devices
        // become DevicesToEnable and unticked ones DevicesToDisable; when management is off or the
        // list failed to load, both lists are copied from the stored profile, or left empty if
        // there is none. Example: a settle delay of 45000 is saved as 30000.
        var profile = new Profile
        {
            Id = _profileId,
            Name = trimmedName,
            Description = ProfileDescription,
            DisplayConfig = CapturedDisplay,
            AudioDeviceId = _audioLoaded ? SelectedAudioDevice?.Id : storedProfile?.AudioDeviceId,
            AudioDeviceName = _audioLoaded ? SelectedAudioDevice?.FullName : storedProfile?.AudioDeviceName,
            PowerPlanGuid = _powerLoaded ? SelectedPowerPlan?.Guid : storedProfile?.PowerPlanGuid,
            PowerPlanName = _powerLoaded ? SelectedPowerPlan?.Name : storedProfile?.PowerPlanName,
            AppsToLaunch = AppsToLaunch.ToList(),
            AppsToKill = AppsToKill.ToList(),
            DevicesToDisable = !IsUsbManagementEnabled || !_usbLoaded
                ? storedProfile?.DevicesToDisable.ToList() ?? new List<UsbDeviceConfig>()
                : AvailableUsbDevices.Where(u => !u.IsSelected).Select(u => new UsbDeviceConfig
                {
                    VidPid = u.Device.VidPid,
                    FriendlyName = u.Device.FriendlyName
                }).ToList(),
            DevicesToEnable = !IsUsbManagementEnabled || !_usbLoaded
                ? storedProfile?.DevicesToEnable.ToList() ?? new List<UsbDeviceConfig>()
                : AvailableUsbDevices.Where(u => u.IsSelected).Select(u => new UsbDeviceConfig
                {
                    VidPid = u.Device.VidPid,
                    FriendlyName = u.Device.FriendlyName
                }).ToList(),
            WindowResizeRules = WindowResizeRules.Select(r => r.ToConfig()).ToList(),
            GameTriggers = GameTriggers.ToList(),
            DisplaySettleDelayMs = Math.Clamp(DisplaySettleDelayMs, 0, 30000),
            ShowOnWidget = ShowOnWidget,
            GlobalHotkey = HotkeyText
        };

        // These values carry over only when a stored copy exists; new and duplicated profiles keep
        // the Profile defaults.
        if (currentProfile != null)
        {
            profile.CreatedAt = currentProfile.CreatedAt;
            profile.LastUsedAt = currentProfile.LastUsedAt;
            profile.IconName = currentProfile.IconName;
            profile.IsDefault = currentProfile.IsDefault;
        }

        try
        {
            // A failed write returns before the trigger moves and the startup setting, leaving
            // pending moves queued.
            _profileService.SaveProfile(profile);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save profile '{Name}'", profile.Name);
            SaveError = $"Could not save profile: {ex.Message}";
            return;
        }

        // Runs only after this profile is stored, so a failed save never removes triggers from
        // another profile.
        ApplyPendingTriggerMoves(profile);

        try
        {
            // Ticking makes this the startup profile. Unticking clears the setting only if it
            // points at this profile, so another startup profile is left alone.
            if (IsStartupProfile)
            {
                _configManager.Settings.StartupProfileId = profile.Id;
            }
            else if (_configManager.Settings.StartupProfileId == profile.Id)
            {
                _configManager.Settings.StartupProfileId = null;
            }
            _configManager.Save();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Profile saved but failed to update startup profile setting");
            // The profile is already stored here, but ProfileSaved is not invoked, so the editor
            // stays open and shows the message.
            SaveError = $"Profile saved, but the startup setting could not be saved: {ex.Message}";
            return;
        }

        ProfileSaved?.Invoke();
    }

    // A trigger moved into the saved profile must be removed from any other
    // profile that still has it, otherwise both profiles claim the process.
    private void ApplyPendingTriggerMoves(Profile saved)
    {
        // Grouping means each source profile is loaded and saved once, even when several triggers
        // came from it.
        foreach (var group in _pendingTriggerMoves.GroupBy(m => m.SourceProfileId))
        {
            // Keeps only names still present in the saved triggers, so a trigger that was moved
            // and then removed again stays in its original profile.
            var names = group.Select(m => m.ProcessName)
                .Where(n => saved.GameTriggers.Any(t =>
                    t.ProcessName.Equals(n, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (names.Count == 0)
                continue; // user didn't add those triggers to the saved profile

            try
            {
                var sourceProfile = _profileService.GetProfile(group.Key);
                if (sourceProfile == null) continue;
                // Removes matching triggers case-insensitively and saves only if something was
                // removed. A failure is logged and the loop continues with the next profile.
                var removed = sourceProfile.GameTriggers.RemoveAll(t =>
                    names.Contains(t.ProcessName, StringComparer.OrdinalIgnoreCase));
                if (removed > 0)
                    _profileService.SaveProfile(sourceProfile);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to remove moved game trigger(s) from profile {Id}", group.Key);
            }
        }
        // Cleared whether or not each move succeeded, so each save attempts the moves once.
        _pendingTriggerMoves.Clear();
    }

    [RelayCommand]
    private void Cancel()
    {
        // The prompt appears only when HasUnsavedChanges is true; declining keeps the editor open.
        if (HasUnsavedChanges)
        {
            if (!Views.ConfirmDialog.Show(
                    "Discard Changes",
                    "You have unsaved changes. Are you sure you want to go back?",
                    "Discard",
                    null,
                    true))
                return;
        }

        Cancelled?.Invoke();
    }

    /// <summary>
    /// Each assignment below sets _isDirty through its handler, which is why MarkClean runs only at
    /// the very end.
    /// </summary>
    public async Task LoadForEditingAsync(Profile existing)
    {
        IsLoading = true;
        _fallbackProfile = existing;
        _profileId = existing.Id;
        _isNew = false;
        // Compared by id against the profile the service reports as active.
        IsActiveProfile = _profileService.GetActiveProfile()?.Id == existing.Id;
        EditorTitle = $"Edit Profile: {existing.Name}";

        ProfileName = existing.Name;
        ProfileDescription = existing.Description;
        CapturedDisplay = existing.DisplayConfig;
        DisplayDescription = existing.DisplayConfig?.Description ?? "No display layout captured";
        AppsToLaunch = new ObservableCollection<AppLaunchConfig>(existing.AppsToLaunch);
        AppsToKill = new ObservableCollection<ProcessKillConfig>(existing.AppsToKill);
        DisplaySettleDelayMs = existing.DisplaySettleDelayMs;
        ShowOnWidget = existing.ShowOnWidget;
        IsStartupProfile = _configManager.Settings.StartupProfileId == existing.Id;
        HotkeyText = existing.GlobalHotkey;

        // Set before LoadDropdownsAsync, which reads it to pre-tick USB devices.
        _loadedDevicesToDisable = existing.DevicesToDisable.ToList();
        WindowResizeRules = new ObservableCollection<WindowResizeRuleItem>(
            existing.WindowResizeRules.Select(WindowResizeRuleItem.FromConfig));
        WireResizeRuleEvents(WindowResizeRules);
        // Triggers are copied into new objects that carry only the process name and display name.
        GameTriggers = new ObservableCollection<GameTriggerConfig>(
            existing.GameTriggers.Select(t => new GameTriggerConfig
            {
                ProcessName = t.ProcessName,
                DisplayName = t.DisplayName
            }));

        // The selections below need the lists this loads; a stored id that matches no current
        // device leaves the selection null.
        await LoadDropdownsAsync();

        if (!string.IsNullOrEmpty(existing.AudioDeviceId))
        {
            SelectedAudioDevice = AudioDevices.FirstOrDefault(d => d.Id == existing.AudioDeviceId);
        }

        if (existing.PowerPlanGuid.HasValue)
        {
            SelectedPowerPlan = PowerPlans.FirstOrDefault(p => p.Guid == existing.PowerPlanGuid.Value);
        }

        // Runs after the selections, whose change handlers set _isDirty.
        MarkClean();

        IsLoading = false;
    }

    /// <summary>
    /// Prefills an unsaved new profile from an existing one. The result is saved
    /// as a separate profile; the source and the active profile are never
    /// modified.
    /// </summary>
    public async Task LoadForDuplicateAsync(Profile source)
    {
        IsLoading = true;
        _fallbackProfile = source;
        // A fresh id keeps the duplicate-name and hotkey checks from excluding the source profile,
        // and Save stores the copy under it.
        _profileId = Guid.NewGuid();
        _isNew = true; // a new placeholder id makes the save a new profile
        IsActiveProfile = true;
        EditorTitle = "Duplicate Profile";

        ProfileName = source.Name + " (Copy)";
        ProfileDescription = source.Description;
        CapturedDisplay = source.DisplayConfig;
        DisplayDescription = source.DisplayConfig?.Description ?? "No display layout captured";
        // Each launch row is a new object, so edits in the copy do not change the source's rows.
        AppsToLaunch = new ObservableCollection<AppLaunchConfig>(source.AppsToLaunch.Select(a =>
            new AppLaunchConfig
            {
                ExecutablePath = a.ExecutablePath,
                DisplayName = a.DisplayName,
                Arguments = a.Arguments,
                DelayMs = a.DelayMs,
                WaitForExit = a.WaitForExit,
                BrowserUrl = a.BrowserUrl,
                ContinuousReposition = a.ContinuousReposition,
                WindowX = a.WindowX,
                WindowY = a.WindowY,
                WindowWidth = a.WindowWidth,
                WindowHeight = a.WindowHeight,
                WindowState = a.WindowState
            }));
        AppsToKill = new ObservableCollection<ProcessKillConfig>(source.AppsToKill.Select(k =>
            new ProcessKillConfig { ProcessName = k.ProcessName, DisplayName = k.DisplayName }));
        DisplaySettleDelayMs = source.DisplaySettleDelayMs;
        // Widget, startup and hotkey start cleared; a copied hotkey would fail Save's clash check
        // against the source profile.
        ShowOnWidget = false;
        IsStartupProfile = false;
        HotkeyText = null;

        // Set before LoadDropdownsAsync for the USB pre-ticks, as in LoadForEditingAsync.
        _loadedDevicesToDisable = source.DevicesToDisable.ToList();
        WindowResizeRules = new ObservableCollection<WindowResizeRuleItem>(
            source.WindowResizeRules.Select(WindowResizeRuleItem.FromConfig));
        WireResizeRuleEvents(WindowResizeRules);
        GameTriggers = new ObservableCollection<GameTriggerConfig>(
            source.GameTriggers.Select(t => new GameTriggerConfig
            {
                ProcessName = t.ProcessName,
                DisplayName = t.DisplayName
            }));

        await LoadDropdownsAsync();

        if (!string.IsNullOrEmpty(source.AudioDeviceId))
        {
            SelectedAudioDevice = AudioDevices.FirstOrDefault(d => d.Id == source.AudioDeviceId);
        }

        if (source.PowerPlanGuid.HasValue)
        {
            SelectedPowerPlan = PowerPlans.FirstOrDefault(p => p.Guid == source.PowerPlanGuid.Value);
        }

        // Recorded after the async device lookups settle, mirroring LoadForEditingAsync.
        MarkClean();
        IsLoading = false;
    }

    public async Task LoadForNewAsync()
    {
        IsLoading = true;
        _fallbackProfile = null;
        _isNew = true;
        _profileId = Guid.NewGuid();
        IsActiveProfile = true;
        EditorTitle = "New Profile";

        // Read once when the editor opens for a new profile.
        IsFirstProfile = _onboardingService.IsFirstProfile;

        ProfileName = string.Empty;
        ProfileDescription = string.Empty;
        IsStartupProfile = false;
        HotkeyText = null;
        // With no stored profile, every listed USB device starts ticked.
        _loadedDevicesToDisable = new List<UsbDeviceConfig>();
        WindowResizeRules = new ObservableCollection<WindowResizeRuleItem>();
        GameTriggers = new ObservableCollection<GameTriggerConfig>();

        await LoadDropdownsAsync();

        MarkClean();

        IsLoading = false;
    }

    private async Task LoadDropdownsAsync()
    {
        // Writing the backing field and raising the notification by hand skips
        // OnIsUsbManagementEnabledChanged, so loading neither saves the settings nor enumerates
        // USB devices twice.
        _isUsbManagementEnabled = _configManager.Settings.EnableUsbManagement;
        OnPropertyChanged(nameof(IsUsbManagementEnabled));
        // Local copy read inside the background task.
        var usbEnabled = _isUsbManagementEnabled;

        // All three lookups run in one background task, each in its own try/catch, so one failing
        // service leaves the other lists intact. A failure yields null, while a successful but
        // empty result yields an empty list.
        var (audio, plans, usbItems) = await Task.Run(() =>
        {
            List<AudioDeviceInfo>? a = null;
            List<PowerPlanInfo>? p = null;
            List<UsbDeviceSelectItem>? u = null;

            try
            {
                a = _audioService.GetPlaybackDevices().ToList();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load audio devices for profile editor");
            }

            try
            {
                p = _powerPlanService.GetAvailablePlans().ToList();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load power plans for profile editor");
            }

            // USB devices are enumerated only when management is on; otherwise u stays null and
            // _usbLoaded is false.
            if (usbEnabled)
            {
                try
                {
                    u = _usbDeviceService.GetUsbDevices()
                        .Select(d => new UsbDeviceSelectItem(d, !_loadedDevicesToDisable.Any(c =>
                            c.VidPid.Equals(d.VidPid, StringComparison.OrdinalIgnoreCase))))
                        .ToList();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to enumerate USB devices for profile editor");
                }
            }

            return (a, p, u);
        });

        // These flags decide in Save whether the on-screen selection or the stored value wins.
        // With audio = null, for example, AudioDeviceId comes from storedProfile even if
        // SelectedAudioDevice is null.
        _audioLoaded = audio != null;
        _powerLoaded = plans != null;
        _usbLoaded = usbItems != null;

        // The bound lists are replaced even after a failure, with empty lists in that case.
        AudioDevices = new ObservableCollection<AudioDeviceInfo>(audio ?? new List<AudioDeviceInfo>());
        PowerPlans = new ObservableCollection<PowerPlanInfo>(plans ?? new List<PowerPlanInfo>());
        AvailableUsbDevices = new ObservableCollection<UsbDeviceSelectItem>(
            usbItems ?? new List<UsbDeviceSelectItem>());

        // Only expected lists count toward the message; USB counts only when management is on.
        if (!_audioLoaded || !_powerLoaded || (usbEnabled && !_usbLoaded))
        {
            SaveError = "Some device lists couldn't be loaded; their saved values will be kept.";
        }
    }
}
