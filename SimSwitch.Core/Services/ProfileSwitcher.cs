using System.Diagnostics;
using SimSwitch.Core.Configuration;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;
using Serilog;

namespace SimSwitch.Core.Services;

public class ProfileSwitcher : IProfileSwitcher, IDisposable
{
    private readonly ILogger _logger = Log.ForContext<ProfileSwitcher>();
    private readonly IDisplayService _displayService;
    private readonly IAudioService _audioService;
    private readonly IPowerPlanService _powerPlanService;
    private readonly IProcessService _processService;
    private readonly IProfileService _profileService;
    private readonly IUsbDeviceService _usbDeviceService;
    private readonly IWindowResizeService _windowResizeService;
    private readonly ConfigManager _configManager;
    private readonly SemaphoreSlim _switchLock = new(1, 1);
    private CancellationTokenSource? _reapplyCts;
    private Profile? _currentTarget;
    private DateTime _lastSwitchCompleted = DateTime.MinValue;
    private readonly DisabledUsbDeviceTracker _disabledUsbTracker;

    /// <summary>
    /// Optional callback invoked per app that has WindowPosition configured and just launched successfully.
    /// Runs on the profile-switch thread-pool thread (not the UI thread). Wire via
    /// <see cref="WindowPositionCallback"/> to invoke WindowLayoutHelper.RestoreWindowPositionAsync.
    /// </summary>
    public Func<AppLaunchConfig, Process?, Task<bool>>? WindowPositionCallback { get; set; }

    /// <summary>
    /// Optional callback for lightweight repositioning without expensive UIA investigation.
    /// Runs on the thread pool; caller marshals to UI thread if needed.
    /// Returns true if a position-relevant UI change was detected (the caller should refresh
    /// the "settled" baseline so empty drag events don't re-fire).
    /// Wire via <see cref="LightweightRepositionCallback"/>.
    /// </summary>
    public Func<AppLaunchConfig, bool>? LightweightRepositionCallback { get; set; }

    /// <summary>
    /// This reads true while any caller holds the one-slot semaphore, including during the cooldown
    /// wait.
    /// </summary>
    public bool IsSwitchInProgress => _switchLock.CurrentCount == 0;

    /// <summary>
    /// Snapshot of the profile being switched toward, or null if no switch is in progress.
    /// Surfaced via volatile read so the UI thread can observe it while the switch thread
    /// is still running, e.g. to short-circuit incoming profile changes that target the
    /// same profile we're already switching to.
    /// </summary>
    public Guid? CurrentTargetProfileId => Volatile.Read(ref _currentTarget)?.Id;

    /// <summary>
    /// Optional callback invoked BEFORE the active profile's display config is torn down.
    /// Hooked by the app to hide its overlay and widget while the display layout changes.
    /// </summary>
    public Action? BeforeDisplayChange { get; set; }

    /// <summary>
    /// Optional callback invoked AFTER the new display config has been applied (and after
    /// any forced restart the driver performed). Paired with <see cref="BeforeDisplayChange"/>.
    /// </summary>
    public Action? AfterDisplayChange { get; set; }

    /// <summary>
    /// Optional callback invoked before the display change to snapshot the windows of the
    /// source profile. Arg: the source profile's id.
    /// </summary>
    public Action<Guid>? SnapshotStrayWindowsCallback { get; set; }

    /// <summary>
    /// Optional callback invoked after app launch step to restore stray windows that Windows
    /// migrated during the display restart and that didn't match any launched app's UIA signature.
    /// Args: (newProfileId, profileAppExePaths). This is the fallback path — the UIA signature
    /// match handles most cases, but some apps never populate UI Automation metadata in time
    /// (e.g. websocket-based apps like ChartWatch, which show a plain gray "UWP-IXP Core
    /// Window Provider" identity while loading), leaving them stranded at the old coordinates.
    /// </summary>
    public Func<Guid, HashSet<string>, Task>? RestoreStrayWindowsCallback { get; set; }

    public ProfileSwitcher(
        IDisplayService displayService,
        IAudioService audioService,
        IPowerPlanService powerPlanService,
        IProcessService processService,
        IProfileService profileService,
        IUsbDeviceService usbDeviceService,
        IWindowResizeService windowResizeService,
        ConfigManager configManager)
    {
        _displayService = displayService;
        _audioService = audioService;
        _powerPlanService = powerPlanService;
        _processService = processService;
        _profileService = profileService;
        _usbDeviceService = usbDeviceService;
        _windowResizeService = windowResizeService;
        _configManager = configManager;
        AppPaths.EnsureDataDirectory();
        _disabledUsbTracker = new DisabledUsbDeviceTracker(Path.Combine(AppPaths.DataDirectory, "disabled-usb-devices.json"));
        _windowResizeService.RuleProcessResolved += OnRuleProcessResolved;
    }

    /// <summary>
    /// This is raised by the window resize service, possibly outside a switch. Only a rule in the
    /// currently active profile is updated. The match uses a case-insensitive process name and an
    /// exact, case-sensitive display name. Any failure is logged and swallowed so the event source
    /// is never disturbed.
    /// </summary>
    private void OnRuleProcessResolved(WindowResizeConfig resolvedRule)
    {
        try
        {
            var activeProfile = _profileService.GetActiveProfile();
            if (activeProfile == null) return;

            // Only update the ACTIVE profile.
            var rule = activeProfile.WindowResizeRules
                .FirstOrDefault(r =>
                    string.Equals(r.ProcessName, resolvedRule.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.DisplayName, resolvedRule.DisplayName, StringComparison.Ordinal));

            if (rule != null)
            {
                rule.ResolvedProcessName = resolvedRule.ResolvedProcessName;
                rule.ExecutablePath = resolvedRule.ExecutablePath;
                _profileService.SaveProfile(activeProfile);
                _logger.Information("Persisted auto-learned process name {Resolved} for {Display}",
                    resolvedRule.ResolvedProcessName, resolvedRule.DisplayName);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to persist auto-learned process name for {Display}", resolvedRule.DisplayName);
        }
    }

    public async Task<SwitchResult> SwitchToProfileAsync(
        Profile profile,
        IProgress<SwitchStepResult>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Re-entrancy guard: only one switch at a time.
        // Wait up to 150s to accommodate slow USB/driver operations (e.g. disabling a 120s-timeout device).
        if (!await _switchLock.WaitAsync(TimeSpan.FromSeconds(150), cancellationToken))
        {
            _logger.Warning("Profile switch to '{ProfileName}' rejected — another switch is still running after 150s",
                profile.Name);
            return new SwitchResult { Success = false, ErrorMessage = "Another profile switch is still in progress. Please wait for it to complete." };
        }

        // Publish the target profile so the UI can detect "switch already in this profile" calls
        // and short-circuit before triggering another full switch attempt.
        Volatile.Write(ref _currentTarget, profile);

        try
        {
            // Cooldown: prevent USB/power state corruption from rapid consecutive switches
            var elapsed = DateTime.UtcNow - _lastSwitchCompleted;
            // Take a switch that ended 4s ago against the 10s cooldown: it waits 6s and reports
            // "Cooldown (6s)". Ceiling rounds a 5.2s remainder up to 6s. The delay honours
            // cancellation, and the finally still releases the lock.
            if (elapsed < MinSwitchCooldown)
            {
                var wait = MinSwitchCooldown - elapsed;
                _logger.Debug("Cooldown: waiting {WaitMs}ms before next switch", (int)wait.TotalMilliseconds);
                progress?.Report(new SwitchStepResult
                {
                    StepName = $"Cooldown ({(int)Math.Ceiling(wait.TotalSeconds)}s)",
                    Success = true,
                    Message = "Waiting for driver to settle..."
                });
                await Task.Delay(wait, cancellationToken);
            }

            return await SwitchToProfileLockedAsync(profile, progress, cancellationToken);
        }
        finally
        {
            // The completion time is stamped even on failure or cancellation. The next switch
            // still waits out the full cooldown after an aborted one.
            _lastSwitchCompleted = DateTime.UtcNow;
            Volatile.Write(ref _currentTarget, null);
            _switchLock.Release();
        }
    }

    /// <summary>Minimum time between profile switches to let NVIDIA driver, USB hubs, and GPU power state settle.</summary>
    private static readonly TimeSpan MinSwitchCooldown = TimeSpan.FromSeconds(10);

    private async Task<SwitchResult> SwitchToProfileLockedAsync(
        Profile profile,
        IProgress<SwitchStepResult>? progress,
        CancellationToken cancellationToken)
    {
        var result = new SwitchResult();
        var overallStopwatch = Stopwatch.StartNew();

        _logger.Information("=== PROFILE SWITCH START: {ProfileName} ===", profile.Name);

        // Capture source-profile identity once, before any I/O. Used to group snapshots in the
        // persistent stray-window cache so "restore last time I was in Profile X" works even
        // when Profile X is not the currently-active profile anymore. Null if somehow no active
        // profile (e.g. first-ever switch); in that case the snapshot callback is skipped.
        var sourceProfileId = _profileService.GetActiveProfile()?.Id;

        try
        {
            // Stop watcher from interfering during switch
            _windowResizeService.StopProcessWatcher();

            // Capture rules with already-running processes BEFORE the switch steps kick in.
            // Rules that were already running at switch start bypass the debounce delay.
            var rulesRunningAtStart = profile.WindowResizeRules
                .Where(IsProcessRunning)
                .ToHashSet();

            // 1. Kill processes — run on the calling thread.
            foreach (var appToKill in profile.AppsToKill)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var stepResult = ExecuteStep($"Kill {appToKill.DisplayName}",
                    () => _processService.KillProcess(appToKill), cancellationToken);
                result.Steps.Add(stepResult);
                progress?.Report(stepResult);
            }

            // 2. Display config — run BEFORE USB disable.
            if (profile.DisplayConfig != null)
            {
                // Snapshot position-relevant windows NOW, before Windows has a chance to migrate
                // them during the forced display restart. Without this snapshot we'd have nothing
                // to restore after the restart (handled after the LaunchApp step below).
                if (sourceProfileId.HasValue)
                {
                    try { SnapshotStrayWindowsCallback?.Invoke(sourceProfileId.Value); }
                    catch (Exception ex) { _logger.Warning(ex, "SnapshotStrayWindows callback failed"); }
                }

                try
                {
                    BeforeDisplayChange?.Invoke();
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "BeforeDisplayChange callback failed");
                }

                // The finally guarantees AfterDisplayChange runs whenever BeforeDisplayChange was
                // attempted, including on the early return after a failed display step and on
                // cancellation.
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                DisplaySwitchResult? displaySwitchResult = null;
                var stepResult = ExecuteStep("Apply display configuration",
                    () =>
                    {
                        displaySwitchResult = _displayService.ApplyState(profile.DisplayConfig, profile.DisplaySettleDelayMs);
                        return displaySwitchResult.Success;
                    },
                    cancellationToken);
                result.Steps.Add(stepResult);
                progress?.Report(stepResult);

                // Abort the rest of the switch if the display topology didn't actually change.
                // Without this, subsequent steps (power plan, USB, audio, app launch) report
                // success even when we're still on the old topology.
                // Outer finally handles the AfterDisplayChange callback.
                if (!stepResult.Success)
                {
                    var detail = displaySwitchResult?.ErrorMessage ?? stepResult.Message;
                    _logger.Error("Display switch failed. Aborting remaining steps. Detail: {Detail}", detail);
                    result.Success = false;
                    // ExecuteStep writes "Failed" when the action returns false without detail.
                    // That placeholder is replaced by a generic message pointing to the logs.
                    result.ErrorMessage = string.IsNullOrEmpty(detail) || detail == "Failed"
                        ? "Display configuration switch failed. Check logs for details."
                        : $"Display switch failed: {detail}";
                    return result;
                }

                // Cache the grid topologies the display switch reported back.
                if (displaySwitchResult?.UpdatedGridTopologies != null)
                    profile.DisplayConfig.SerializedGridTopologies = displaySwitchResult.UpdatedGridTopologies;

                // Report display settle
                var settleStep = new SwitchStepResult
                {
                    StepName = $"Wait {profile.DisplaySettleDelayMs}ms for display settle",
                    Success = true,
                    Message = "Displays settled"
                };
                result.Steps.Add(settleStep);
                    progress?.Report(settleStep);
                }
                finally
                {
                    try
                    {
                        AfterDisplayChange?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "AfterDisplayChange callback failed");
                    }
                }
            }

            // 3. Power plan — cheap and quick, run before heavy USB operations
            if (profile.PowerPlanGuid.HasValue)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var stepResult = ExecuteStep($"Set power plan: {profile.PowerPlanName}",
                    () => _powerPlanService.SetActivePlan(profile.PowerPlanGuid.Value), cancellationToken);
                result.Steps.Add(stepResult);
                progress?.Report(stepResult);
            }

            // 4. Audio — set default audio device after display switch (display driver restart may reset audio)
            if (!string.IsNullOrEmpty(profile.AudioDeviceId))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var stepResult = ExecuteStep($"Set audio: {profile.AudioDeviceName}",
                    () => _audioService.SetDefaultDevice(profile.AudioDeviceId), cancellationToken);
                result.Steps.Add(stepResult);
                progress?.Report(stepResult);
            }

            // 5. USB device management — smart diff: only change what actually needs changing.
            //
            // - Enable = (tracker ∪ every profile's DevicesToDisable ∪ target's DevicesToEnable)
            //   − target's DevicesToDisable, limited to instances that are currently disabled.
            //
            // - Disable = target profile's DevicesToDisable.
            if (_configManager.Settings.EnableUsbManagement)
            {
                var allProfiles = _profileService.GetAllProfiles();

                var friendlyNameByVidPid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The friendly-name lookup takes the first non-blank name seen for each VID/PID.
                // Entries from every stored profile come before the target's own entries, so when
                // names disagree, the stored profiles' name is shown in the step label.
                foreach (var d in allProfiles.SelectMany(p => p.DevicesToDisable.Concat(p.DevicesToEnable))
                                             .Concat(profile.DevicesToDisable)
                                             .Concat(profile.DevicesToEnable))
                {
                    if (UsbDeviceService.IsValidVidPid(d.VidPid) && !string.IsNullOrWhiteSpace(d.FriendlyName))
                        friendlyNameByVidPid.TryAdd(d.VidPid, d.FriendlyName);
                }

                // Invalid VID/PIDs are logged and dropped rather than thrown. Valid ones are
                // upper-cased and de-duplicated, so "vid_abcd&pid_1234" and "VID_ABCD&PID_1234" give one
                // operation. The dictionary and set keys depend on that normal form.
                List<string> NormalizeVidPids(IEnumerable<UsbDeviceConfig> devices, string source)
                    => devices
                        .Where(d =>
                        {
                            if (UsbDeviceService.IsValidVidPid(d.VidPid)) return true;
                            _logger.Warning("Skipping USB entry {Name} with invalid VID/PID '{VidPid}' in {Source}",
                                d.FriendlyName, d.VidPid, source);
                            return false;
                        })
                        .Select(d => d.VidPid.ToUpperInvariant())
                        .Distinct()
                        .ToList();

                var targetDisableVidPids = NormalizeVidPids(profile.DevicesToDisable, $"profile '{profile.Name}' disable list");

                var targetDisableSet = new HashSet<string>(targetDisableVidPids, StringComparer.OrdinalIgnoreCase);
                // Diff basis: our persistent tracker plus every profile's DevicesToDisable plus the
                // target's enable list.
                var vidPidsToEnable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                vidPidsToEnable.UnionWith(_disabledUsbTracker.Snapshot());
                foreach (var p in allProfiles)
                    vidPidsToEnable.UnionWith(NormalizeVidPids(p.DevicesToDisable, $"profile '{p.Name}' disable list"));
                vidPidsToEnable.UnionWith(NormalizeVidPids(profile.DevicesToEnable, $"profile '{profile.Name}' enable list"));
                // Any VID/PID in the target's disable list is removed from the enable set here, so
                // a device is never enabled and disabled by the same switch. Both sets hold
                // upper-cased VID/PIDs, and the tracker's entries are compared case-insensitively.
                vidPidsToEnable.ExceptWith(targetDisableSet);  // target's disable wins

                // When both sets are empty, the whole USB block is skipped and no step is reported
                // for it.
                if (vidPidsToEnable.Count > 0 || targetDisableVidPids.Count > 0)
                {
                    var usbTasks = new List<Task<SwitchStepResult>>();

                    // Enable device — only instances that are not already enabled.
                    foreach (var vidPid in vidPidsToEnable)
                    {
                        // Only instances that report disabled are enabled. A VID/PID with two
                        // instances, one enabled and one disabled, produces one enable call.
                        var instanceIds = _usbDeviceService.FindInstanceIdsByVidPid(vidPid)
                            .Where(id => !_usbDeviceService.IsDeviceEnabled(id))
                            .ToList();

                        if (instanceIds.Count == 0)
                        {
                            // If the device exists but every instance is already enabled, drop
                            // the tracker entry so we don't leak state. If no instances exist
                            // (device not currently connected), leave the tracker entry alone —
                            // the device is unplugged and may be re-enabled by a later cycle
                            // once it's plugged back in.
                            if (_usbDeviceService.FindInstanceIdsByVidPid(vidPid).Count > 0)
                                _disabledUsbTracker.Remove(vidPid);
                            continue;
                        }

                        var stepName = $"Enable USB: {friendlyNameByVidPid.GetValueOrDefault(vidPid, vidPid)}";

                        // Every enable and disable runs on its own thread-pool task and all are
                        // awaited together. A slow device therefore costs its own timeout once
                        // instead of adding to the others. The step order reported afterwards
                        // follows the list order, not completion order.
                        usbTasks.Add(Task.Run(() =>
                        {
                            var step = ExecuteUsbStep(stepName, () =>
                            {
                                string? failureReason = null;
                                foreach (var id in instanceIds)
                                {
                                    var (ok, reason) = _usbDeviceService.EnableDevice(id);
                                    if (!ok && failureReason == null) failureReason = reason ?? "Failed";
                                }
                                return (failureReason == null, failureReason);
                            }, cancellationToken);
                            // Only remove from tracker AFTER a successful enable — if we removed
                            // first and then crashed, the device would stay disabled until the
                            // user manually re-enables it.
                            if (step.Success)
                                _disabledUsbTracker.Remove(vidPid);
                            return step;
                        }, cancellationToken));
                    }

                    // Disable every device in this profile's disable list. New disables go
                    // through the tracker too; subsequent switches will re-enable them.
                    foreach (var vidPid in targetDisableVidPids)
                    {
                        var friendlyName = friendlyNameByVidPid.GetValueOrDefault(vidPid, vidPid);
                        var stepName = $"Disable USB: {friendlyName}";

                        usbTasks.Add(Task.Run(() =>
                        {
                            var instanceIds = _usbDeviceService.FindInstanceIdsByVidPid(vidPid);
                            if (instanceIds.Count == 0)
                            {
                                _logger.Warning("USB device {Name} ({VidPid}) not found — may be unplugged", friendlyName, vidPid);
                                // A device in the disable list that is not connected counts as
                                // success, so an unplugged device never fails the switch or adds
                                // to the tracker.
                                return new SwitchStepResult { StepName = stepName, Success = true, Message = "OK (not connected)" };
                            }

                            // Pre-record to the persistent tracker before triggering the disable.
                            // If we recorded AFTER the disable succeeded, an abrupt termination would
                            // leak the disable state and the device would stay off indefinitely
                            // with SimSwitch not knowing to re-enable it. Over-recording is the
                            // safe direction: if the disable never happened, the tracker entry
                            // just causes one harmless redundant enable attempt later.
                            _disabledUsbTracker.Add(vidPid);

                            string? failureReason = null;
                            bool allSucceeded = true;
                            foreach (var id in instanceIds)
                            {
                                var (ok, reason) = _usbDeviceService.DisableDevice(id);
                                if (!ok)
                                {
                                    _logger.Warning("Failed to disable USB device: {Id} — {Reason}", id, reason);
                                    allSucceeded = false;
                                    // Only the first failure reason is kept. A later instance's
                                    // reason never overwrites it. A null reason falls back to
                                    // "Failed" when the step result is built.
                                    failureReason ??= reason;
                                }
                            }
                            return new SwitchStepResult
                            {
                                StepName = stepName,
                                Success = allSucceeded,
                                Message = allSucceeded ? "OK" : (failureReason ?? "Failed")
                            };
                        }, cancellationToken));
                    }

                    if (usbTasks.Count > 0)
                    {
                        _logger.Information("Running {Count} USB operations in parallel", usbTasks.Count);
                        var usbStopwatch = Stopwatch.StartNew();
                        var usbStepResults = await Task.WhenAll(usbTasks);
                        usbStopwatch.Stop();
                        foreach (var usbResult in usbStepResults)
                        {
                            result.Steps.Add(usbResult);
                            progress?.Report(usbResult);
                        }
                        _logger.Information("All {Count} USB operations completed in {Elapsed}ms",
                            usbTasks.Count, usbStopwatch.ElapsedMilliseconds);
                    }
                }
            }

            // 6. Launch applications — delayed after display changes to prevent crashes (e.g. ChartWatch)
            foreach (var app in profile.AppsToLaunch)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Running state is checked by file name without extension. Two apps whose
                // executables share a name in different folders count as the same process.
                var exeName = Path.GetFileNameWithoutExtension(app.ExecutablePath);
                var alreadyRunning = _processService.IsProcessRunning(exeName);
                Process? launchedProcess = null;

                try
                {
                    bool didLaunch;
                    if (alreadyRunning)
                    {
                        // Browser tabs (Console URL) — activate + switch tab even if the window is running
                        if (!string.IsNullOrWhiteSpace(app.BrowserUrl))
                            launchedProcess = await _processService.LaunchApplicationWithProcessAsync(app, cancellationToken);

                        var launchStep = new SwitchStepResult
                        {
                            StepName = $"Launch {app.DisplayName}",
                            Success = true,
                            Message = "Already running"
                        };
                        result.Steps.Add(launchStep);
                        progress?.Report(launchStep);
                        didLaunch = true;
                    }
                    else
                    {
                        var launchStep = await ExecuteStepAsync(
                            $"Launch {app.DisplayName}",
                            async () =>
                            {
                                launchedProcess = await _processService.LaunchApplicationWithProcessAsync(app, cancellationToken);
                                return launchedProcess != null;
                            },
                            cancellationToken);
                        result.Steps.Add(launchStep);
                        progress?.Report(launchStep);
                        didLaunch = launchStep.Success;
                    }

                    // Position window on the profile's assigned monitor
                    if (app.HasWindowPosition && WindowPositionCallback != null && didLaunch)
                    {
                        var positionStep = await ExecuteStepAsync(
                            $"Position {app.DisplayName}",
                            async () => await WindowPositionCallback(app, alreadyRunning ? null : launchedProcess),
                            cancellationToken);
                        result.Steps.Add(positionStep);
                        progress?.Report(positionStep);
                    }
                }
                finally
                {
                    // The Process handle is disposed after positioning on every path. The callback
                    // must not keep it beyond its returned task.
                    launchedProcess?.Dispose();
                }
            }

            // 7. Restore stray windows — regardless of position config, sweep up any app windows that
            // Windows migrated during the display restart but that weren't picked up as a positioned
            // app. This is the fallback path.
            // Run after app launch but BEFORE the watcher starts.
            if (RestoreStrayWindowsCallback != null)
            {
                // Any configured EXE belongs to a launched app and is excluded from restore, so a
                // launcher still loading into its real window (ChartData etc) doesn't get yanked to
                // the end-state cache snapshot before it's placed.
                var profileAppExePaths = new HashSet<string>(
                    profile.AppsToLaunch.Select(a => a.ExecutablePath),
                    StringComparer.OrdinalIgnoreCase);
                try
                {
                    await RestoreStrayWindowsCallback(profile.Id, profileAppExePaths);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "RestoreStrayWindows callback failed (non-fatal)");
                }
            }

            // Continuous-reposition phase. Only apps with BOTH a window position AND the
            // ContinuousReposition flag fire — everything else exits this block without being
            // touched, which is what lets you e.g. manually move the app arrangement while one
            // specific app follows the profile. The list is computed from AppsToLaunch here and
            // consumed by the 1s loop spawned below.
            var appsNeedingReapply = profile.AppsToLaunch
                .Where(a => a.HasWindowPosition && a.ContinuousReposition)
                .ToList();

            if (appsNeedingReapply.Count > 0 && LightweightRepositionCallback != null)
            {
                // A new switch cancels the previous reposition loop before starting its own, so at
                // most one loop runs. Apps not in this profile stop being repositioned.
                _reapplyCts?.Cancel();
                _reapplyCts?.Dispose();
                _reapplyCts = new CancellationTokenSource();
                var reapplyCt = _reapplyCts.Token;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The loop runs ten passes, one second apart, so it repositions for about
                        // 10s after the switch and then ends by itself. Callback exceptions are
                        // swallowed so one app cannot stop the others.
                        for (int i = 0; i < 10; i++)
                        {
                            await Task.Delay(1000, reapplyCt);
                            foreach (var app in appsNeedingReapply)
                            {
                                if (reapplyCt.IsCancellationRequested) break;
                                try { LightweightRepositionCallback(app); } catch { /* best effort */ }
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { _logger.Warning(ex, "Reapply loop failed (non-fatal)"); }
                }, reapplyCt);
            }

            // 8. Apply window resize
            if (profile.WindowResizeRules.Count > 0)
            {
                _windowResizeService.StartProcessWatcher(profile.WindowResizeRules);

                var resizeTasks = new List<Task<SwitchStepResult>>();

                foreach (var rule in profile.WindowResizeRules)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A rule whose process is not running reports success and is left to the
                    // watcher started just above, so late starters are still resized.
                    if (!IsProcessRunning(rule))
                    {
                        var notRunning = new SwitchStepResult
                        {
                            StepName = $"Resize {rule.DisplayName} ({rule.Width}x{rule.Height})",
                            Success = true,
                            Message = "Not running — watcher will handle"
                        };
                        result.Steps.Add(notRunning);
                        progress?.Report(notRunning);
                        continue;
                    }

                    // Skip the debounce for rules already running at switch start.
                    var skipDelay = rulesRunningAtStart.Contains(rule);
                    resizeTasks.Add(ExecuteStepAsync(
                        $"Resize {rule.DisplayName} ({rule.Width}x{rule.Height})",
                        () => _windowResizeService.ApplyWindowResizeAsync(rule, cancellationToken, skipDelay),
                        cancellationToken));
                }

                var resizeResults = await Task.WhenAll(resizeTasks);
                foreach (var resizeResult in resizeResults)
                {
                    result.Steps.Add(resizeResult);
                    progress?.Report(resizeResult);
                }
            }

            // Determine final success. Failures of non-critical steps (kill, audio, USB, resize,
            // position) don't fail the switch.
            result.Success = result.Steps.All(s => s.Success)
                || result.Steps.Where(s => !s.Success).All(s =>
                    s.StepName.StartsWith("Kill") ||
                    s.StepName.StartsWith("Set audio") ||
                    s.StepName.StartsWith("Enable USB") ||
                    s.StepName.StartsWith("Disable USB") ||
                    s.StepName.StartsWith("Resize") ||
                    s.StepName.StartsWith("Position"));

            if (!result.Success)
            {
                // This filter must mirror the prefix list above. It reports the first fatal step,
                // adding its message only when that message is more than the bare "Failed".
                var failedStep = result.Steps.Where(s => !s.Success &&
                    !s.StepName.StartsWith("Kill") &&
                    !s.StepName.StartsWith("Set audio") &&
                    !s.StepName.StartsWith("Enable USB") &&
                    !s.StepName.StartsWith("Disable USB") &&
                    !s.StepName.StartsWith("Resize") &&
                    !s.StepName.StartsWith("Position")).FirstOrDefault();
                result.ErrorMessage = failedStep != null
                    ? $"{failedStep.StepName} failed" + (failedStep.Message != "Failed" ? $": {failedStep.Message}" : "")
                    : "One or more steps failed. Check logs for details.";
            }

            // Save state — non-fatal if file write fails (steps already completed successfully)
            try
            {
                // SetActiveProfile runs even when result.Success is false from a fatal step, so
                // the target becomes active regardless. Only IO and access errors are caught, and
                // they add a failed step that does not change Success.
                _profileService.SetActiveProfile(profile.Id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                var saveStep = new SwitchStepResult { StepName = "Save active profile", Success = false, Message = $"Could not save active profile: {ex.Message}" };
                result.Steps.Add(saveStep);
                progress?.Report(saveStep);
            }

            profile.LastUsedAt = DateTime.UtcNow;
            try
            {
                _profileService.SaveProfile(profile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning(ex, "Could not save profile timestamp — switch still succeeded");
            }

            // The completion step always reports success. Callers must read result.Success for the
            // real outcome.
            var completeStep = new SwitchStepResult
            {
                StepName = $"Profile \"{profile.Name}\" activated",
                Success = true,
                Message = "Switch complete"
            };
            result.Steps.Add(completeStep);
            progress?.Report(completeStep);
        }
        catch (OperationCanceledException)
        {
            _logger.Warning("Profile switch was cancelled");
            result.Success = false;
            result.ErrorMessage = "Switch cancelled by user";
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Unexpected error during profile switch");
            result.Success = false;
            result.ErrorMessage = $"Unexpected error: {ex.Message}";
        }

        overallStopwatch.Stop();
        result.TotalDuration = overallStopwatch.Elapsed;

        _logger.Information("=== PROFILE SWITCH END: {ProfileName} | Success: {Success} | Duration: {Duration}ms ===",
            profile.Name, result.Success, result.TotalDuration.TotalMilliseconds);

        return result;
    }

    /// <summary>
    /// A non-cancellation exception becomes a failed step carrying its message. An
    /// OperationCanceledException that was not requested by this token is treated as an ordinary
    /// failure rather than rethrown.
    /// </summary>
    private static SwitchStepResult ExecuteStep(string name, Func<bool> action, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            bool success = action();
            sw.Stop();
            return new SwitchStepResult { StepName = name, Success = success, Message = success ? "OK" : "Failed", Duration = sw.Elapsed };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // Let cancellation propagate to the caller
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new SwitchStepResult { StepName = name, Success = false, Message = ex.Message, Duration = sw.Elapsed };
        }
    }

    /// <summary>
    /// Like <see cref="ExecuteStep"/> but for USB operations that return detailed failure reasons.
    /// The tuple is (success, optional failure reason) — a non-null reason lands in Message so
    /// callers can see WHY an operation failed (e.g. "USB disconnect or SetupDi timeout").
    /// </summary>
    private static SwitchStepResult ExecuteUsbStep(string name, Func<(bool success, string? reason)> action, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var (success, reason) = action();
            sw.Stop();
            return new SwitchStepResult
            {
                StepName = name,
                Success = success,
                Message = success ? "OK" : (reason ?? "Failed"),
                Duration = sw.Elapsed
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new SwitchStepResult { StepName = name, Success = false, Message = ex.Message, Duration = sw.Elapsed };
        }
    }

    /// <summary>Checks if the process identified by a window resize rule is currently running.</summary>
    private static bool IsProcessRunning(WindowResizeConfig rule)
    {
        // Fast path: use resolved process name from a previous title-pattern resolution
        if (!string.IsNullOrEmpty(rule.ResolvedProcessName))
        {
            try
            {
                // A name resolved earlier from a title pattern is tried first. If it finds nothing
                // or throws, the configured process name is checked next.
                var resolved = Process.GetProcessesByName(rule.ResolvedProcessName);
                var found = resolved.Length > 0;
                foreach (var p in resolved) p.Dispose();
                if (found) return true;
            }
            catch { /* fall through to original check */ }
        }

        try
        {
            var procs = Process.GetProcessesByName(rule.ProcessName);
            var found = procs.Length > 0;
            foreach (var proc in procs) proc.Dispose();
            return found;
        }
        catch { return false; }
    }

    private static async Task<SwitchStepResult> ExecuteStepAsync(string name, Func<Task<bool>> action, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            bool success = await action();
            sw.Stop();
            return new SwitchStepResult { StepName = name, Success = success, Message = success ? "OK" : "Failed", Duration = sw.Elapsed };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // Let cancellation propagate to the caller
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new SwitchStepResult { StepName = name, Success = false, Message = ex.Message, Duration = sw.Elapsed };
        }
    }

    public void Dispose()
    {
        // This stops any running reposition loop before the semaphore is disposed. Calling Dispose
        // during a switch makes the switch's Release throw.
        _reapplyCts?.Cancel();
        _reapplyCts?.Dispose();
        _windowResizeService.RuleProcessResolved -= OnRuleProcessResolved;
        _switchLock.Dispose();
    }
}
