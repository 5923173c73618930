/*
 * Captures the active Windows display layout as a snapshot that can be serialized, and later
 * restores it. Restoring enables, disables and repositions displays through the WindowsDisplayAPI
 * wrapper and native display-configuration calls. CaptureCurrentState turns each active path and
 * its targets into JSON plus a monitor list. ApplyState reads that JSON back, may extend the
 * topology so every connected display wakes, disables displays the snapshot does not name,
 * rewrites the position and resolution of matching active paths, then sets the primary and
 * notifies the shell. Device paths are always compared in the forms returned by StripGuidSuffix
 * and StripUidSuffix. ApplyState, EnableAllMonitors and RefreshDisplaySignal hold a
 * DisplayCallGate for their whole run, so the private phase helpers, which take no gate of their
 * own, run under the caller's gate.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Serilog;
using WindowsDisplayAPI;
using WindowsDisplayAPI.DisplayConfig;
using WinDisplay = WindowsDisplayAPI.Display;

namespace SimSwitch.Display;

/// <summary>
/// Holds no display state between calls. Every restore re-queries the live configuration, so a
/// WindowsDisplayState from CaptureCurrentState can be applied later, after any number of topology
/// changes.
/// </summary>
public class WindowsDisplayManager
{
    /// <summary>
    /// SetDisplayConfig flag that is defined here rather than on NativeDisplayConfig. It is
    /// combined with SDC_APPLY and SDC_USE_SUPPLIED_DISPLAY_CONFIG in both places that submit a
    /// supplied path and mode set.
    /// </summary>
    private const uint SDC_ALLOW_CHANGES = 0x00000400;

    /// <summary>
    /// Serilog logger tagged with this class as its source context. It is shared by every method,
    /// including the static-free private helpers.
    /// </summary>
    private readonly ILogger _logger = Log.ForContext<WindowsDisplayManager>();

    /// <summary>
    /// Builds the snapshot without taking the display gate. Any exception is logged and rethrown,
    /// so callers either get a complete state or an exception, never a partial snapshot.
    /// </summary>
    public WindowsDisplayState CaptureCurrentState()
    {
        try
        {
            // Use PathInfo directly — no device-paths dictionary.
            var activePaths = PathInfo.GetActivePaths().ToArray();
            // The count is of active paths, not monitors. A clone path with two targets is one
            // path here but yields two WindowsMonitorInfo entries below.
            _logger.Information("Captured {Count} active display paths", activePaths.Length);

            // Two parallel outputs: monitors is a flat per-target list for callers, while pathDtos
            // keeps the path-to-targets grouping that ApplyState needs to rebuild positions.
            var monitors = new List<WindowsMonitorInfo>();
            var pathDtos = new List<PathInfoSerializable>();

            foreach (var pathInfo in activePaths)
            {
                // Position and resolution belong to the path (its source), so every target of a
                // clone path shares these values.
                var dto = new PathInfoSerializable
                {
                    PositionX = pathInfo.Position.X,
                    PositionY = pathInfo.Position.Y,
                    ResolutionWidth = pathInfo.Resolution.Width,
                    ResolutionHeight = pathInfo.Resolution.Height,
                    PixelFormat = pathInfo.PixelFormat.ToString(),
                    SourceId = pathInfo.DisplaySource.SourceId,
                };

                // Reading the source display name can throw for some sources. A failure stores an
                // empty name instead of aborting the whole capture.
                try
                {
                    dto.SourceDisplayName = pathInfo.DisplaySource.DisplayName;
                }
                catch
                {
                    dto.SourceDisplayName = string.Empty;
                }

                // Collects the per-target records for this path. They are attached to the path's
                // DTO once the target loop ends.
                var targets = new List<PathTargetSerializable>();

                // ALWAYS use TargetsInfo array — never call GetPathsTargets(devicePathsDictionary)
                foreach (var targetInfo in pathInfo.TargetsInfo)
                {
                    // A null DevicePath becomes an empty string, so StripGuidSuffix and the later
                    // matching never see null.
                    var displayTarget = targetInfo.DisplayTarget;
                    var fullDevicePath = displayTarget.DevicePath ?? string.Empty;
                    // DevicePathPrefix stores only the GUID-stripped path. The UID is stripped
                    // later, at apply time, when the prefix sets are built.
                    var strippedPath = StripGuidSuffix(fullDevicePath);

                    // FriendlyName may throw for some targets; the empty-string default is kept in
                    // that case, and the name tier in ApplyPositionsNative then ignores this
                    // target.
                    string friendlyName = string.Empty;
                    try { friendlyName = displayTarget.FriendlyName; }
                    catch { /* ignore */ }

                    // Rotation, scaling and scan-line ordering are stored as enum names via
                    // ToString. JSON then holds readable strings rather than numeric enum values.
                    targets.Add(new PathTargetSerializable
                    {
                        FullDevicePath = fullDevicePath,
                        DevicePathPrefix = strippedPath,
                        FriendlyName = friendlyName,
                        FrequencyInMillihertz = targetInfo.FrequencyInMillihertz,
                        Rotation = targetInfo.Rotation.ToString(),
                        Scaling = targetInfo.Scaling.ToString(),
                        ScanLineOrdering = targetInfo.ScanLineOrdering.ToString(),
                    });

                    // RefreshRate uses integer division, so 59940 mHz becomes 59 and 60000 mHz
                    // becomes 60. IsPrimary is decided only by the path sitting at (0,0), so every
                    // target of a clone path at the origin is marked primary.
                    monitors.Add(new WindowsMonitorInfo
                    {
                        DevicePath = fullDevicePath,
                        FriendlyName = friendlyName,
                        PositionX = pathInfo.Position.X,
                        PositionY = pathInfo.Position.Y,
                        Width = pathInfo.Resolution.Width,
                        Height = pathInfo.Resolution.Height,
                        RefreshRate = (int)(targetInfo.FrequencyInMillihertz / 1000),
                        IsPrimary = pathInfo.Position.X == 0 && pathInfo.Position.Y == 0,
                    });
                }

                dto.Targets = targets.ToArray();
                pathDtos.Add(dto);
            }

            // WriteIndented only changes formatting. ApplyState deserializes the same list back as
            // a PathInfoSerializable array.
            var state = new WindowsDisplayState
            {
                SerializedPathData = JsonSerializer.Serialize(pathDtos, new JsonSerializerOptions { WriteIndented = true }),
            };

            // When several monitors are at (0,0), the first one in path order becomes
            // PrimaryDevicePath. With none at the origin, PrimaryDevicePath is null and ApplyState
            // skips Phase 4.
            state.PrimaryDevicePath = monitors.FirstOrDefault(m => m.IsPrimary)?.DevicePath;
            state.Monitors = monitors;

            _logger.Information("Captured {MonitorCount} monitors. Primary: {Primary}",
                monitors.Count, monitors.FirstOrDefault(m => m.IsPrimary)?.FriendlyName ?? "Unknown");

            // The returned state carries both the JSON used by ApplyState and the monitor list,
            // which ApplyState itself does not read.
            return state;
        }
        catch (Exception ex)
        {
            // Rethrows after logging, unlike ApplyState, which turns exceptions into a failed
            // DisplayOperationResult.
            _logger.Error(ex, "Failed to capture Windows display state");
            throw;
        }
    }

    /// <summary>
    /// Restores a snapshot in phases that must run in order: enable, disable, position, recover,
    /// primary, shell notify. Only the positioning result decides Success. Failures in the primary
    /// or notify phases are logged but do not change the returned result. With allowTopologyReset
    /// false, displays are never force-enabled, and there is no recovery retry.
    /// </summary>
    public DisplayOperationResult ApplyState(WindowsDisplayState targetState, bool allowTopologyReset = true)
    {
        // The gate is disposed when the method returns, so it covers every phase, including the
        // sleeps, and blocks other gated display calls for the whole restore.
        using var gate = DisplayCallGate.TryEnter(
            DisplayCallGate.DefaultAcquireTimeout,
            "Windows display ApplyState");
        // A null gate means another gated operation is still running. The method reports this as
        // needing manual intervention instead of waiting longer or throwing.
        if (gate is null)
        {
            return new DisplayOperationResult
            {
                Success = false,
                ErrorMessage = DisplayCallGate.BusyMessage,
                RequiresManualIntervention = true,
            };
        }
        try
        {
            // An empty snapshot counts as success with nothing changed, not as an error.
            if (string.IsNullOrEmpty(targetState.SerializedPathData))
            {
                _logger.Warning("No serialized path data to apply");
                return new DisplayOperationResult { Success = true };
            }

            // Malformed JSON throws here and reaches the outer catch, which returns Success =
            // false with the exception message.
            var savedPathDtos = JsonSerializer.Deserialize<PathInfoSerializable[]>(targetState.SerializedPathData);
            if (savedPathDtos == null || savedPathDtos.Length == 0)
            {
                _logger.Warning("No saved path data to restore");
                return new DisplayOperationResult { Success = true };
            }

            _logger.Information("Attempting to apply {Count} saved display paths via native API", savedPathDtos.Length);

            // Extract target fingerprints for Phase 3 disable logic (used multiple times)
            // Populate both tiers: full device paths match exact monitors,
            // stripped prefixes match the same physical monitor across driver/power state transitions.
            var savedTargetFullPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Despite its name, savedTargetFullPaths holds GUID-stripped paths, and
            // savedTargetPrefixes holds those paths with the UID also stripped. Example: a saved
            // path A#B#C&UID7#{g} adds A#B#C&UID7 to the first set and A#B#C to the second. Both
            // sets ignore case and are reused by both DisableUnwantedDisplays calls.
            var savedTargetPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A target without FullDevicePath falls back to its stored DevicePathPrefix, which is
            // already GUID-stripped. Empty strings are never added to either set.
            foreach (var dto in savedPathDtos)
            {
                foreach (var target in dto.Targets)
                {
                    if (!string.IsNullOrEmpty(target.FullDevicePath))
                    {
                        var stripped = StripGuidSuffix(target.FullDevicePath);
                        if (!string.IsNullOrEmpty(stripped))
                        {
                            savedTargetFullPaths.Add(stripped);
                        }
                        var prefix = StripUidSuffix(stripped);
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            savedTargetPrefixes.Add(prefix);
                        }
                    }
                    else if (!string.IsNullOrEmpty(target.DevicePathPrefix))
                    {
                        savedTargetFullPaths.Add(target.DevicePathPrefix);
                        var prefix = StripUidSuffix(target.DevicePathPrefix);
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            savedTargetPrefixes.Add(prefix);
                        }
                    }
                }
            }

            // The count comes from the wrapper's display list but is compared with the number of
            // saved path entries. A clone path therefore counts as one needed display.
            var currentActive = WinDisplay.GetDisplays().Count();
            _logger.Information("Currently {Active} active displays, need {Saved} paths",
                currentActive, savedPathDtos.Length);

            // Phase 1: If we need more displays than currently active, enable all monitors first.
            if (allowTopologyReset && savedPathDtos.Length > currentActive)
            {
                // Example: three saved paths with two active displays triggers the extend. If four
                // are then active, the check below disables the one not in the snapshot.
                EnableAllDisplaysNative();
                // The fixed waits are the only synchronization with the driver; the counts read
                // next depend on the new topology having taken effect.
                Thread.Sleep(3000); // Let driver/topology settle after EnableAll
            }

            // Phase 2/3: Re-count, disable displays that are not in the saved profile,
            // then apply the saved positions.
            currentActive = WinDisplay.GetDisplays().Count();

            // Disabling runs whenever more displays are active than saved paths exist, even if
            // Phase 1 was skipped.
            if (savedPathDtos.Length < currentActive)
            {
                DisableUnwantedDisplays(savedTargetFullPaths, savedTargetPrefixes);
                Thread.Sleep(2000); // Let driver/topology settle after disables
            }

            // Apply positions (tries up to 4 times with display re-enumeration)
            var result = ApplyPositionsNative(savedPathDtos);

            // Recovery: if position apply failed, enable all monitors and retry once.
            if (!result.Success && allowTopologyReset)
            {
                // Recovery repeats Phases 1 to 3 once. ApplyPositionsNative already retried
                // internally up to four times, so this path can wait a long time before returning.
                _logger.Warning("Position apply failed ({Error}). Enabling all monitors and retrying...", result.ErrorMessage);
                EnableAllDisplaysNative();
                Thread.Sleep(3000);

                currentActive = WinDisplay.GetDisplays().Count();
                _logger.Information("After enabling all: {Active} active displays", currentActive);

                // Same enable-then-trim sequence as above, using the same saved path sets.
                if (currentActive > savedPathDtos.Length)
                {
                    DisableUnwantedDisplays(savedTargetFullPaths, savedTargetPrefixes);
                    Thread.Sleep(2000);
                }

                // Whatever this second attempt returns becomes the method's result, whether it
                // succeeds or fails.
                result = ApplyPositionsNative(savedPathDtos);

                if (result.Success)
                {
                    _logger.Information("Retry succeeded after enabling all monitors");
                }
                else
                {
                    _logger.Warning("Retry also failed: {Error}", result.ErrorMessage);
                }
            }

            // Phase 4: Set primary display if specified
            if (!string.IsNullOrEmpty(targetState.PrimaryDevicePath))
            {
                // Runs even when positioning failed. SetPrimaryDisplay catches its own exceptions,
                // so it cannot turn a success into a failure.
                SetPrimaryDisplay(targetState.PrimaryDevicePath, savedPathDtos);
            }

            // Phase 5: Notify the shell to reposition taskbar (non-fatal)
            try
            {
                // Broadcasting is wrapped separately so a notification failure does not fall into
                // the outer catch and discard the positioning result.
                NativeDisplayConfig.NotifyShellDisplayChanged();
                _logger.Debug("Broadcast WM_SETTINGCHANGE to refresh taskbar layout");
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to broadcast display change notification (non-fatal)");
            }

            // Returns the positioning result unchanged by the later phases.
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to apply Windows display state");
            // Exceptions from deserialization, enumeration or the phases end up here. The gate is
            // still released by the using declaration.
            return new DisplayOperationResult { Success = false, ErrorMessage = "Windows Display API error: " + ex.Message };
        }
    }

    /// <summary>
    /// Enables all connected but inactive monitors using the native SDC_TOPOLOGY_EXTEND flag.
    /// This activates any monitors that are connected but not currently in the display topology.
    /// </summary>
    public void EnableAllMonitors()
    {
        // Unlike ApplyState, a busy gate throws DisplayGateBusyException instead of returning a
        // result.
        using var gate = DisplayCallGate.TryEnter(
            DisplayCallGate.DefaultAcquireTimeout,
            "EnableAllMonitors") ?? throw new DisplayGateBusyException("EnableAllMonitors");

        EnableAllDisplaysNative();
    }

    /// <summary>
    /// Forces a display signal refresh by querying the current (already-correct) display
    /// configuration and re-applying it unchanged.
    /// This is passive — it does NOT change layout, positions, or monitor states.
    /// </summary>
    public void RefreshDisplaySignal()
    {
        // Uses a shorter five-second acquire timeout than DefaultAcquireTimeout. If the gate stays
        // busy, the refresh is skipped quietly with a warning and no exception.
        using var gate = DisplayCallGate.TryEnter(
            TimeSpan.FromSeconds(5),
            "RefreshDisplaySignal");
        if (gate is null)
        {
            _logger.Warning("RefreshDisplaySignal skipped — another display operation is in progress");
            return;
        }

        try
        {
            // Query the current active display configuration
            var queryResult = NativeDisplayConfig.GetDisplayConfigBufferSizes(
                QDC.QDC_ONLY_ACTIVE_PATHS,
                out uint pathCount,
                out uint modeCount);

            // Zero active paths is treated like a failed query, because resubmitting an empty
            // configuration would refresh nothing.
            if (queryResult != 0 || pathCount == 0)
            {
                _logger.Warning("RefreshDisplaySignal: GetDisplayConfigBufferSizes failed ({Error})", queryResult);
                return;
            }

            // The arrays are sized from the buffer-size query. QueryDisplayConfig then writes into
            // them and may lower pathCount and modeCount through its ref arguments.
            var paths = new NativeDisplayConfig.DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new NativeDisplayConfig.DISPLAYCONFIG_MODE_INFO[modeCount];

            // QDC_ONLY_ACTIVE_PATHS matches the buffer-size query, so the arrays are sized for the
            // same path set.
            queryResult = NativeDisplayConfig.QueryDisplayConfig(
                QDC.QDC_ONLY_ACTIVE_PATHS,
                ref pathCount,
                paths,
                ref modeCount,
                modes,
                IntPtr.Zero);

            // A failed query returns before SetDisplayConfig, so partly filled arrays are never
            // submitted.
            if (queryResult != 0)
            {
                _logger.Warning("RefreshDisplaySignal: QueryDisplayConfig failed ({Error})", queryResult);
                return;
            }

            // Re-apply the SAME configuration without writing it to the display database.
            queryResult = NativeDisplayConfig.SetDisplayConfig(
                pathCount,
                paths,
                modeCount,
                modes,
                NativeDisplayConfig.SDC_APPLY |
                NativeDisplayConfig.SDC_USE_SUPPLIED_DISPLAY_CONFIG |
                SDC_ALLOW_CHANGES);

            // Leaving out SDC_SAVE_TO_DATABASE means the resubmitted layout is applied but not
            // stored. Every outcome, including exceptions, is logged only; nothing is thrown to
            // the caller.
            if (queryResult == 0)
            {
                _logger.Information("Display signal refresh succeeded");
            }
            else
            {
                _logger.Warning("Display signal refresh failed ({Error}), monitors may need manual power cycle", queryResult);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Display signal refresh threw exception (non-fatal)");
        }
    }

    /// <summary>
    /// Save the current cursor position so it can be restored after display
    /// topology changes (which often cause Windows to relocate the cursor to
    /// a seemingly-random monitor).
    /// </summary>
    public (int X, int Y) SaveCursorPosition()
    {
        // The return value of GetCursorPos is not checked. If the call fails, the tuple holds
        // whatever pt contains.
        NativeDisplayConfig.GetCursorPos(out var pt);
        return (pt.X, pt.Y);
    }

    /// <summary>
    /// Restore the cursor to a previously saved position, clamped to the current
    /// virtual screen bounds so a monitor change can't strand the cursor off-screen.
    /// </summary>
    public void RestoreCursorPosition(int x, int y)
    {
        // The virtual screen is the bounding rectangle of all displays. Its left and top can be
        // negative when a display sits left of or above the primary.
        var screenLeft = NativeDisplayConfig.GetSystemMetrics(NativeDisplayConfig.SM_XVIRTUALSCREEN);
        var screenTop = NativeDisplayConfig.GetSystemMetrics(NativeDisplayConfig.SM_YVIRTUALSCREEN);
        var screenWidth = NativeDisplayConfig.GetSystemMetrics(NativeDisplayConfig.SM_CXVIRTUALSCREEN);
        var screenHeight = NativeDisplayConfig.GetSystemMetrics(NativeDisplayConfig.SM_CYVIRTUALSCREEN);

        // The upper bound subtracts one because the last valid pixel is left + width - 1. Example:
        // left -1920 and width 4480 allow x from -1920 to 2559, so a saved x of 3000 becomes 2559.
        var clampedX = Math.Clamp(x, screenLeft, screenLeft + screenWidth - 1);
        var clampedY = Math.Clamp(y, screenTop, screenTop + screenHeight - 1);

        // The cursor is moved to the clamped point. This call takes no display gate, so it can run
        // at any time.
        NativeDisplayConfig.SetCursorPos(clampedX, clampedY);
    }

    // ================================================================
    //  Phase 1: Enable all monitors via native SDC_TOPOLOGY_EXTEND
    // ================================================================
    private void EnableAllDisplaysNative()
    {
        // Before changing the topology, waits for tasks tracked by NvApiTaskRegistry. If they do
        // not finish within 30 seconds, the method returns having changed nothing, and callers
        // still sleep and continue as if it ran.
        if (NvApiTaskRegistry.HasActiveTasks)
        {
            _logger.Warning("NvAPI tasks active — waiting up to 30s before SDC_TOPOLOGY_EXTEND...");
            // WaitForAllTasks returning false means the 30-second wait ran out with tasks still
            // active.
            if (!NvApiTaskRegistry.WaitForAllTasks(TimeSpan.FromSeconds(30)))
            {
                _logger.Error("NvAPI tasks still running after 30s — skipping EnableAllDisplaysNative to avoid BSOD");
                return;
            }
            _logger.Information("NvAPI tasks completed, safe to proceed with SDC_TOPOLOGY_EXTEND");
        }

        _logger.Information("Phase 1: Calling SetDisplayConfig with SDC_TOPOLOGY_EXTEND to enable all monitors");
        // Passing zero counts and null arrays, with only a topology flag, lets Windows build the
        // extended layout itself. Return code 0 means success.
        int extendResult = NativeDisplayConfig.SetDisplayConfig(0, null, 0, null,
            NativeDisplayConfig.SDC_APPLY | NativeDisplayConfig.SDC_TOPOLOGY_EXTEND);
        if (extendResult == 0)
        {
            _logger.Information("SDC_TOPOLOGY_EXTEND succeeded - all connected monitors should be active");
        }
        else
        {
            // The fallback reapplies the current layout stored in the display database. Its
            // failure is only logged; this method returns nothing to its caller.
            _logger.Warning("SDC_TOPOLOGY_EXTEND failed with error {Error}, trying SDC_USE_DATABASE_CURRENT", extendResult);
            // Fallback: try re-applying from database
            int databaseResult = NativeDisplayConfig.SetDisplayConfig(0, null, 0, null,
                NativeDisplayConfig.SDC_APPLY | NativeDisplayConfig.SDC_USE_DATABASE_CURRENT);
            if (databaseResult == 0)
            {
                _logger.Information("SDC_USE_DATABASE_CURRENT succeeded");
            }
            else
            {
                _logger.Warning("SDC_USE_DATABASE_CURRENT also failed with error {Error}", databaseResult);
            }
        }

        // Log what's active now
        var afterEnable = WinDisplay.GetDisplays().Count();
        // The count after the change is logged for diagnosis only; callers re-count on their own
        // after their settle delay.
        _logger.Information("Active displays after Phase 1: {Count}", afterEnable);
    }

    // ================================================================
    //  Phase 2: Apply positions via native API
    // ================================================================
    private DisplayOperationResult ApplyPositionsNative(PathInfoSerializable[] savedPathDtos)
    {
        // Attempt 1 runs at once; attempts 2 to 4 wait 4, 6 and 8 seconds, computed as attempt
        // times 2000 ms. That makes up to 18 seconds of waiting in this method.
        var maxAttempts = 4; // Allows time for late-arriving displays

        // These are declared outside the loop so the data from the last attempt is still available
        // to build the final submission after the loop ends.
        int matchedCount = 0;
        var paths = Array.Empty<NativeDisplayConfig.DISPLAYCONFIG_PATH_INFO>();
        var modes = Array.Empty<NativeDisplayConfig.DISPLAYCONFIG_MODE_INFO>();
        uint pathCount = 0;
        uint modeCount = 0;
        var matchedPathIndices = new List<int>(); // track which paths matched
        // matchedDtos records each saved entry once per active display assigned to it. IsFree
        // counts an entry's occurrences against its target count, so a single-target entry takes
        // one display and a two-target clone entry takes two.
        var matchedDtos = new List<PathInfoSerializable>();
        // A clone path puts all its targets at one position, so an entry stays free until each of
        // its targets has a display.
        bool IsFree(PathInfoSerializable dto) => matchedDtos.Count(d => d == dto) < dto.Targets.Length;

        // Each attempt starts from a fresh query, so displays that appear between attempts can
        // still be matched. The loop ends early once enough paths match.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Wait for display system to settle. Increasing delays between attempts.
            if (attempt > 1)
            {
                // Delays: 4s → 6s → 8s
                var retryDelay = attempt * 2000;
                // Only attempts 2 and later reach this log; the first attempt runs without
                // waiting.
                _logger.Information("Waiting {DelayMs}ms for display targets to settle (attempt {Attempt}/{Max})",
                    retryDelay, attempt, maxAttempts);
                // Blocks the calling thread, and the display gate held by ApplyState stays taken
                // during the wait.
                Thread.Sleep(retryDelay);
            }

            _logger.Information("Phase 2: Applying positions via native QueryDisplayConfig + SetDisplayConfig (attempt {Attempt}/{Max})",
                attempt, maxAttempts);

            // Query what's currently active
            var queryResult = NativeDisplayConfig.GetDisplayConfigBufferSizes(
                QDC.QDC_ONLY_ACTIVE_PATHS,
                out pathCount,
                out modeCount);

            if (queryResult != 0)
            {
                _logger.Error("GetDisplayConfigBufferSizes failed with {Error}", queryResult);
                return new DisplayOperationResult { Success = false, ErrorMessage = $"GetDisplayConfigBufferSizes failed: {queryResult}" };
            }

            // New arrays on each attempt discard the mode edits from the previous attempt, so
            // position changes never pile up across retries.
            paths = new NativeDisplayConfig.DISPLAYCONFIG_PATH_INFO[pathCount];
            modes = new NativeDisplayConfig.DISPLAYCONFIG_MODE_INFO[modeCount];

            // Any query failure ends the whole method at once with a failure result; it does not
            // count as a retry.
            queryResult = NativeDisplayConfig.QueryDisplayConfig(
                QDC.QDC_ONLY_ACTIVE_PATHS,
                ref pathCount,
                paths,
                ref modeCount,
                modes,
                IntPtr.Zero);

            if (queryResult != 0)
            {
                _logger.Error("QueryDisplayConfig failed with {Error}", queryResult);
                return new DisplayOperationResult { Success = false, ErrorMessage = $"QueryDisplayConfig failed: {queryResult}" };
            }

            _logger.Information("Queried {PathCount} active paths, {ModeCount} modes", pathCount, modeCount);

            // Build lookup structures from saved profile
            var fullPathLookup = new Dictionary<string, PathInfoSerializable>(StringComparer.OrdinalIgnoreCase);
            // Each lookup keeps the first saved entry for a key (TryAdd), so if two entries share
            // a path or prefix, the earlier one wins that key.
            var prefixLookup = new Dictionary<string, PathInfoSerializable>(StringComparer.OrdinalIgnoreCase);
            // A list rather than a dictionary because several saved targets can share a friendly
            // name, for example two monitors of the same model. Candidates are tried in saved
            // order.
            var friendlyNameLookup = new List<(string FriendlyName, PathInfoSerializable Entry)>();
            // The lookups do not depend on the live query but are rebuilt on every attempt
            // together with the logging below.
            foreach (var dto in savedPathDtos)
            {
                foreach (var target in dto.Targets)
                {
                    // 1. Full device path → entry (exact match)
                    if (!string.IsNullOrEmpty(target.FullDevicePath))
                    {
                        var stripped = StripGuidSuffix(target.FullDevicePath);
                        if (!string.IsNullOrEmpty(stripped))
                        {
                            // The GUID-stripped path is the key. A target with only
                            // DevicePathPrefix uses that value directly, since it was stored
                            // already GUID-stripped.
                            fullPathLookup.TryAdd(stripped, dto);
                        }
                    }
                    else if (!string.IsNullOrEmpty(target.DevicePathPrefix))
                    {
                        fullPathLookup.TryAdd(target.DevicePathPrefix, dto);
                    }

                    // 2. Hardware identity prefix → entry (same physical monitor, any persistence form)
                    if (!string.IsNullOrEmpty(target.FullDevicePath))
                    {
                        var stripped = StripGuidSuffix(target.FullDevicePath);
                        var prefix = StripUidSuffix(stripped);
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            prefixLookup.TryAdd(prefix, dto);
                        }
                    }
                    else if (!string.IsNullOrEmpty(target.DevicePathPrefix))
                    {
                        var prefix = StripUidSuffix(target.DevicePathPrefix);
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            prefixLookup.TryAdd(prefix, dto);
                        }
                    }

                    // 3. Friendly name → entry (last resort, handles correctly-positioned displays)
                    if (!string.IsNullOrEmpty(target.FriendlyName))
                    {
                        // Empty friendly names, including those that failed during capture, are
                        // never added, so they cannot match anything.
                        friendlyNameLookup.Add((target.FriendlyName, dto));
                    }
                }
            }

            // Log what the profile expects
            _logger.Information("Target profile expects {Count} displays:", savedPathDtos.Length);
            // Logs one line per saved target, not per entry, so a clone path shows up once for
            // each of its targets.
            foreach (var dto in savedPathDtos)
            {
                foreach (var target in dto.Targets)
                {
                    var uid = !string.IsNullOrEmpty(target.FullDevicePath)
                        ? StripGuidSuffix(target.FullDevicePath) : target.DevicePathPrefix;
                    _logger.Information("  Saved: \"{Friendly}\" UID={FullPath} pos=({X},{Y}) {W}x{H}",
                        target.FriendlyName, uid, dto.PositionX, dto.PositionY,
                        dto.ResolutionWidth, dto.ResolutionHeight);
                }
            }

            // The counters are reset per attempt, so the result reflects only the latest query.
            matchedCount = 0;
            matchedDtos.Clear();
            matchedPathIndices.Clear();

            // Each saved entry is used at most once per saved target (matchedDtos), so two active
            // displays can't both take the same saved position unless it is a clone path.
            for (uint i = 0; i < pathCount; i++)
            {
                // Get current target info for matching
                var luid = paths[i].TargetInfo.AdapterId;
                // The target's adapter id and target id are the pair GetTargetName needs to look
                // up the monitor's name and device path.
                var targetId = paths[i].TargetInfo.Id;
                // The device path from GetTargetName is normalized in the same two steps as the
                // saved paths, so the two sides compare equal.
                var nameResult = NativeDisplayConfig.GetTargetName(luid, targetId);
                var friendlyName = nameResult.FriendlyName;
                var rawPath = nameResult.DevicePath;

                // Strip GUID to get enumeration path
                var targetPath = StripGuidSuffix(rawPath);
                // Strip UID to get hardware identity prefix
                var targetPrefix = StripUidSuffix(targetPath);

                // The logged UID is the GUID-stripped path that the full-path tier compares
                // against.
                _logger.Information("  Active[{Index}] \"{Friendly}\" UID={FullPath}",
                    i, friendlyName, targetPath);

                // Primary match: full device path (exact hardware identity).
                // Falls back to prefix match (character-for-character, ignoring instance number)
                // then friendly name for displays that wake from sleep without path metadata.
                PathInfoSerializable? matchedProfileDto = null;
                // Records which tier produced the match, for the MATCHED log line only.
                string matchedTier = "";

                // Tier 1: an exact GUID-stripped path match, accepted only while the saved entry
                // still has a free target.
                if (!string.IsNullOrEmpty(targetPath) && fullPathLookup.TryGetValue(targetPath, out var pathMatchedDto)
                    && IsFree(pathMatchedDto))
                {
                    matchedProfileDto = pathMatchedDto;
                    matchedTier = "full-path";
                }

                // Tier 2: runs only if tier 1 found nothing or found an entry that was already
                // used up. Example: A#B#C&UID9 misses the full-path key A#B#C&UID7 but matches the
                // prefix A#B#C.
                if (matchedProfileDto == null && !string.IsNullOrEmpty(targetPrefix) && prefixLookup.TryGetValue(targetPrefix, out var prefixMatchedDto)
                    && IsFree(prefixMatchedDto))
                {
                    matchedProfileDto = prefixMatchedDto;
                    matchedTier = "prefix";
                }

                // Friendly name fallback for displays with transient device path reports
                // (wake from lazy PM sometimes reports a generic monitor PnP ID)
                if (matchedProfileDto == null && !string.IsNullOrEmpty(friendlyName))
                {
                    // Tier 3 takes the first free entry whose saved friendly name matches,
                    // ignoring case. Identical models are therefore paired with entries in saved
                    // order, not by physical identity.
                    foreach (var (candidateName, candidateDto) in friendlyNameLookup)
                    {
                        if (string.Equals(candidateName, friendlyName, StringComparison.OrdinalIgnoreCase)
                            && IsFree(candidateDto))
                        {
                            matchedProfileDto = candidateDto;
                            matchedTier = "friendly-name";
                            break;
                        }
                    }
                }

                // An unmatched active path is left out of the submitted configuration below.
                if (matchedProfileDto == null)
                {
                    _logger.Warning("  UNMATCHED \"{Friendly}\" UID={FullPath} — no saved profile entry matches this display",
                        friendlyName, targetPath);
                    continue;
                }

                // The entry is marked used before the mode index is checked. If the check then
                // fails, the entry stays taken, but matchedCount does not rise and the path is not
                // submitted.
                matchedDtos.Add(matchedProfileDto);

                // Modify source mode for this path (position + resolution)
                var modeIdx = paths[i].SourceInfo.ModeInfoIdx;
                // Only a valid source-mode index is edited. A source mode carries the desktop
                // position and size; target modes are left unchanged.
                if (modeIdx < modeCount && modes[modeIdx].InfoType == NativeDisplayConfig.DISPLAYCONFIG_MODE_SOURCE)
                {
                    var oldPos = modes[modeIdx].SourceMode.Position;
                    // The source is moved to the saved desktop coordinates, which may be negative
                    // for displays left of or above the origin.
                    modes[modeIdx].SourceMode.Position = new NativeDisplayConfig.POINTL
                    {
                        X = matchedProfileDto.PositionX,
                        Y = matchedProfileDto.PositionY
                    };
                    // Only width and height change. The refresh rate and other target timing stay
                    // as queried, so a saved resolution the display cannot use makes
                    // SetDisplayConfig fail later.
                    modes[modeIdx].SourceMode.Width = (uint)matchedProfileDto.ResolutionWidth;
                    modes[modeIdx].SourceMode.Height = (uint)matchedProfileDto.ResolutionHeight;

                    _logger.Information("  MATCHED \"{Friendly}\" via {Tier}: ({OldX},{OldY})->({NewX},{NewY}) {W}x{H}",
                        friendlyName, matchedTier, oldPos.X, oldPos.Y,
                        matchedProfileDto.PositionX, matchedProfileDto.PositionY,
                        matchedProfileDto.ResolutionWidth, matchedProfileDto.ResolutionHeight);
                    // matchedCount counts matched active paths and is compared with the number of
                    // saved entries, so three entries matched to three active paths ends the retry
                    // loop.
                    matchedCount++;
                    matchedPathIndices.Add((int)i);
                }
                else
                {
                    _logger.Warning("  Source mode index {Idx} invalid for path {Index}", modeIdx, i);
                }
            }

            _logger.Information("Matched {Matched}/{Saved} paths to active displays (attempt {Attempt})",
                matchedCount, savedPathDtos.Length, attempt);

            // If we matched all saved paths, proceed to apply
            if (matchedCount >= savedPathDtos.Length)
            {
                // The break skips the remaining attempts and their delays; any shortfall after the
                // last attempt is not an error by itself.
                break;
            }

            // If we didn't match all, log warning and prepare for retry
            if (attempt < maxAttempts)
            {
                _logger.Warning("Only matched {Matched}/{Saved} — display targets may still be settling, retrying...",
                    matchedCount, savedPathDtos.Length);
            }
        }

        // Only a total miss is a failure. A partial match goes on to apply the displays that did
        // match.
        if (matchedCount == 0)
        {
            return new DisplayOperationResult { Success = false, ErrorMessage = "No saved paths matched active displays" };
        }

        // Build filtered arrays containing ONLY the matched paths and their referenced modes
        var filteredPaths = new List<NativeDisplayConfig.DISPLAYCONFIG_PATH_INFO>();
        // Only the matched paths are submitted, and their mode indices are rewritten to point into
        // this compacted mode list.
        var filteredModes = new List<NativeDisplayConfig.DISPLAYCONFIG_MODE_INFO>();
        // One map serves source and target indices, which both refer to the same modes array. A
        // mode shared by several paths is copied only once.
        var oldToNewModeIdx = new Dictionary<uint, uint>(); // old index → new filtered index

        // Example: paths 0 and 2 match, with path 0 using modes 0 and 1 and path 2 using modes 4
        // and 5. The remap gives 0→0, 1→1, 4→2, 5→3.
        foreach (var idx in matchedPathIndices)
        {
            var path = paths[idx];

            // Remap source mode index
            var oldSrcIdx = path.SourceInfo.ModeInfoIdx;
            // An index marked invalid, or one outside the queried modes, is left as it is and no
            // mode is copied for it.
            if (oldSrcIdx != NativeDisplayConfig.DISPLAYCONFIG_PATH_MODE_IDX_INVALID && oldSrcIdx < modeCount)
            {
                if (!oldToNewModeIdx.ContainsKey(oldSrcIdx))
                {
                    oldToNewModeIdx[oldSrcIdx] = (uint)filteredModes.Count;
                    filteredModes.Add(modes[oldSrcIdx]);
                }
                // The change applies to the local copy of the path struct that is added below; the
                // queried paths array keeps its original indices.
                path.SourceInfo.ModeInfoIdx = oldToNewModeIdx[oldSrcIdx];
            }

            // Remap target mode index
            var oldTgtIdx = path.TargetInfo.ModeInfoIdx;
            // Target modes are remapped the same way as source modes, through the same map.
            if (oldTgtIdx != NativeDisplayConfig.DISPLAYCONFIG_PATH_MODE_IDX_INVALID && oldTgtIdx < modeCount)
            {
                if (!oldToNewModeIdx.ContainsKey(oldTgtIdx))
                {
                    oldToNewModeIdx[oldTgtIdx] = (uint)filteredModes.Count;
                    filteredModes.Add(modes[oldTgtIdx]);
                }
                path.TargetInfo.ModeInfoIdx = oldToNewModeIdx[oldTgtIdx];
            }

            filteredPaths.Add(path);
        }

        // The lists become arrays because SetDisplayConfig takes arrays with explicit counts.
        var pathsArray = filteredPaths.ToArray();
        var modesArray = filteredModes.ToArray();

        _logger.Information("Filtered to {PathCount} paths, {ModeCount} modes for SetDisplayConfig",
            pathsArray.Length, modesArray.Length);

        // Apply with SAVE_TO_DATABASE so Windows tiling/grouping persists
        int setResult = NativeDisplayConfig.SetDisplayConfig(
            (uint)pathsArray.Length,
            pathsArray,
            (uint)modesArray.Length,
            modesArray,
            NativeDisplayConfig.SDC_APPLY |
            NativeDisplayConfig.SDC_USE_SUPPLIED_DISPLAY_CONFIG |
            SDC_ALLOW_CHANGES |
            NativeDisplayConfig.SDC_SAVE_TO_DATABASE);  // SDC_SAVE_TO_DATABASE writes to display database so Windows remembers topology

        // Code 0 is success. The first attempt also stores the layout in the display database.
        if (setResult == 0)
        {
            _logger.Information("SetDisplayConfig with positions succeeded");
            return new DisplayOperationResult { Success = true };
        }

        // Retries the same arrays without SDC_SAVE_TO_DATABASE; only the storing step is dropped.
        _logger.Warning("SetDisplayConfig with positions failed: {Error}, trying without save", setResult);

        // Fallback: apply without saving to database
        setResult = NativeDisplayConfig.SetDisplayConfig(
            (uint)pathsArray.Length,
            pathsArray,
            (uint)modesArray.Length,
            modesArray,
            NativeDisplayConfig.SDC_APPLY |
            NativeDisplayConfig.SDC_USE_SUPPLIED_DISPLAY_CONFIG |
            SDC_ALLOW_CHANGES);

        // A success here applies the layout without storing it.
        if (setResult == 0)
        {
            _logger.Information("SetDisplayConfig (without save) succeeded");
            return new DisplayOperationResult { Success = true };
        }

        // Both submissions failed; the error code of the second one is returned.
        _logger.Error("SetDisplayConfig failed with error {Error}", setResult);
        return new DisplayOperationResult { Success = false, ErrorMessage = $"SetDisplayConfig failed with error code {setResult}" };
    }

    // ================================================================
    //  Phase 3: Disable unwanted displays via Windows Display API
    // ================================================================
    private void DisableUnwantedDisplays(HashSet<string> savedTargetFullPaths, HashSet<string> savedTargetPrefixes)
    {
        try
        {
            // Works on the wrapper's list of active displays. Only GUID-stripped paths and
            // prefixes decide which displays stay; there is no friendly-name tier here.
            var currentDisplays = WinDisplay.GetDisplays().ToList();
            _logger.Information("Currently {Count} active displays", currentDisplays.Count);

            // Disables are queued first and committed together once the loop ends, so there is one
            // topology change instead of one per display.
            bool needsApply = false;
            foreach (var display in currentDisplays)
            {
                try
                {
                    // Displays with no path target are skipped, so they are never disabled.
                    var displayTarget = display.ToPathDisplayTarget();
                    if (displayTarget == null) continue;

                    // A display whose path comes back empty matches neither set, because neither
                    // set ever receives an empty string, so it is disabled.
                    var displayPath = StripGuidSuffix(displayTarget.DevicePath ?? string.Empty);
                    var displayPrefix = StripUidSuffix(displayPath);
                    string displayName = string.Empty;
                    // The name is for logging only; a failure to read it keeps the empty string.
                    try { displayName = displayTarget.FriendlyName; } catch { }

                    // Match: either the exact device path OR the hardware identity prefix
                    // matches a saved profile entry.
                    if (savedTargetFullPaths.Contains(displayPath))
                    {
                        _logger.Information("  KEEP \"{Friendly}\" (full-path match)", displayName);
                        continue;
                    }

                    if (savedTargetPrefixes.Contains(displayPrefix))
                    {
                        _logger.Information("  KEEP \"{Friendly}\" (prefix match)", displayName);
                        continue;
                    }

                    _logger.Information("  DISABLE \"{Friendly}\" UID={FullPath} — not in saved profile",
                        displayName, displayPath);
                    // The false argument leaves the change pending until ApplySavedSettings below
                    // commits it.
                    display.Disable(false);
                    needsApply = true;
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Failed to evaluate display for disabling");
                }
            }

            // Commits only if at least one display was queued, so a profile that already matches
            // causes no extra topology change.
            if (needsApply)
            {
                try
                {
                    // Failures here, and anywhere in the method, are logged as warnings and never
                    // reach ApplyState.
                    DisplaySetting.ApplySavedSettings();
                    _logger.Information("Batched display disable operations applied");
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Failed to apply batched display disables");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error during display disable phase");
        }
    }

    // ================================================================
    //  Phase 4: Set primary display
    // ================================================================
    private void SetPrimaryDisplay(string savedPrimaryDevicePath, PathInfoSerializable[] savedPathDtos)
    {
        // Finds the saved entry for the primary to learn its saved position, then finds the live
        // GDI device at that position, then makes it primary. All failures return quietly after
        // logging.
        try
        {
            // Match by full device path first, then by prefix (stable hardware identity)
            var savedFullPath = StripGuidSuffix(savedPrimaryDevicePath);
            // The saved primary is normalized the same two ways as the targets. Example:
            // A#B#C&UID7#{g} becomes A#B#C&UID7 and then A#B#C.
            var savedPrefix = StripUidSuffix(savedFullPath);
            _logger.Information("Setting primary display to match: {FullPath} (prefix: {Prefix})",
                savedFullPath, savedPrefix);

            // Find matching saved path info to get its position
            PathInfoSerializable? primaryDto = null;
            // Each target is tested in order against the exact path, then the stored prefix, then
            // the UID-stripped prefix. The first entry with any match wins.
            foreach (var dto in savedPathDtos)
            {
                foreach (var target in dto.Targets)
                {
                    // Try exact device path match
                    if (!string.IsNullOrEmpty(target.FullDevicePath) &&
                        string.Equals(StripGuidSuffix(target.FullDevicePath), savedFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        primaryDto = dto;
                        break;
                    }
                    // Covers targets saved without FullDevicePath, whose DevicePathPrefix is
                    // already the GUID-stripped form.
                    if (string.Equals(target.DevicePathPrefix, savedFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        primaryDto = dto;
                        break;
                    }

                    // Try prefix match (hardware identity, persistence-invariant)
                    var targetPrefix = !string.IsNullOrEmpty(target.FullDevicePath)
                        ? StripUidSuffix(StripGuidSuffix(target.FullDevicePath))
                        : StripUidSuffix(target.DevicePathPrefix);
                    if (!string.IsNullOrEmpty(targetPrefix) &&
                        string.Equals(targetPrefix, savedPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        primaryDto = dto;
                        break;
                    }
                }
                if (primaryDto != null) break;
            }

            // With no saved entry there is no saved position, which the GDI search below depends
            // on.
            if (primaryDto == null)
            {
                _logger.Warning("Could not find saved primary display in path DTOs");
                return;
            }

            // Get the current GDI device name for this target via native QueryDisplayConfig
            var queryResult = NativeDisplayConfig.GetDisplayConfigBufferSizes(
                QDC.QDC_ONLY_ACTIVE_PATHS,
                out uint pathCount,
                out uint modeCount);
            // Query failures end the method silently, without a warning.
            if (queryResult != 0) return;

            var paths = new NativeDisplayConfig.DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new NativeDisplayConfig.DISPLAYCONFIG_MODE_INFO[modeCount];

            queryResult = NativeDisplayConfig.QueryDisplayConfig(
                QDC.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
            if (queryResult != 0) return;

            // Find the path that matches our primary (by device path)
            string? targetGdiName = null;
            // Only the first active path that matches by full path or prefix is searched for a GDI
            // device; the loop breaks after it either way.
            for (uint i = 0; i < pathCount; i++)
            {
                var name = NativeDisplayConfig.GetTargetName(
                    paths[i].TargetInfo.AdapterId, paths[i].TargetInfo.Id);
                // The active path is normalized like the saved one before the two comparisons.
                var rawPath = StripGuidSuffix(name.DevicePath);
                var rawPrefix = StripUidSuffix(rawPath);

                // Match by full path first, then by prefix
                if (string.Equals(rawPath, savedFullPath, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(rawPrefix, savedPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // We need the \\.\DISPLAYn name: find the attached GDI device
                    // whose current position equals the saved primary position.
                    var candidate = new NativeDisplayConfig.DISPLAY_DEVICE();
                    // cb must hold the structure size before each EnumDisplayDevices call, so it
                    // is set here and reset at the end of every iteration.
                    candidate.cb = (uint)Marshal.SizeOf<NativeDisplayConfig.DISPLAY_DEVICE>();

                    // The loop runs until EnumDisplayDevices returns false, that is, past the last
                    // adapter index.
                    for (uint j = 0; NativeDisplayConfig.EnumDisplayDevices(null, j, ref candidate, 0); j++)
                    {
                        // Devices not attached to the desktop have no position, so they are
                        // skipped.
                        if ((candidate.StateFlags & NativeDisplayConfig.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
                        {
                            var dm = new NativeDisplayConfig.DEVMODE();
                            dm.dmSize = (short)Marshal.SizeOf<NativeDisplayConfig.DEVMODE>();
                            // The GDI device is found by position alone, which relies on
                            // ApplyPositionsNative having already placed the display at its saved
                            // coordinates. For a state from CaptureCurrentState the primary was a
                            // target at (0,0).
                            if (NativeDisplayConfig.EnumDisplaySettings(candidate.DeviceName, NativeDisplayConfig.ENUM_CURRENT_SETTINGS, ref dm) &&
                                dm.dmPositionX == primaryDto.PositionX && dm.dmPositionY == primaryDto.PositionY)
                            {
                                targetGdiName = candidate.DeviceName;
                                break;
                            }
                        }
                        candidate.cb = (uint)Marshal.SizeOf<NativeDisplayConfig.DISPLAY_DEVICE>();
                    }
                    // Stops after the first matching active path, even if no GDI device was found
                    // for it.
                    break;
                }
            }

            // No GDI name means positioning did not put any attached device at the saved primary's
            // position.
            if (targetGdiName == null)
            {
                _logger.Warning("Could not find GDI device name for primary display");
                return;
            }

            // Check if already primary
            var displayDevice = new NativeDisplayConfig.DISPLAY_DEVICE();
            // Reuses the same cb setup and reset as the search above.
            displayDevice.cb = (uint)Marshal.SizeOf<NativeDisplayConfig.DISPLAY_DEVICE>();

            // Returns early when the target is already primary, which avoids an unneeded display
            // change.
            for (uint i = 0; NativeDisplayConfig.EnumDisplayDevices(null, i, ref displayDevice, 0); i++)
            {
                if (displayDevice.DeviceName == targetGdiName &&
                    (displayDevice.StateFlags & NativeDisplayConfig.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0)
                {
                    _logger.Information("Display {Device} is already the primary", targetGdiName);
                    return;
                }
                displayDevice.cb = (uint)Marshal.SizeOf<NativeDisplayConfig.DISPLAY_DEVICE>();
            }

            // Set this display as primary
            var devMode = new NativeDisplayConfig.DEVMODE();
            // dmSize must be set so the API knows which version of DEVMODE it was given.
            devMode.dmSize = (short)Marshal.SizeOf<NativeDisplayConfig.DEVMODE>();
            // Only the position field is marked as valid, so resolution and frequency are left
            // unchanged. Position (0,0) is where Windows places the primary display.
            devMode.dmFields = NativeDisplayConfig.DM_POSITION;
            devMode.dmPositionX = 0;
            devMode.dmPositionY = 0;

            // CDS_NORESET stores the change in the registry without applying it; CDS_SET_PRIMARY
            // makes this device primary.
            var changeResult = NativeDisplayConfig.ChangeDisplaySettingsEx(
                targetGdiName,
                ref devMode,
                IntPtr.Zero,
                NativeDisplayConfig.CDS_SET_PRIMARY | NativeDisplayConfig.CDS_UPDATEREGISTRY |
                NativeDisplayConfig.CDS_NORESET,
                IntPtr.Zero);

            // The null-device call with no flags applies the pending registry changes. It runs
            // only after a successful first call, and its own result is not checked.
            if (changeResult == NativeDisplayConfig.DISP_CHANGE_SUCCESSFUL)
            {
                // This second call is what actually applies the change, since CDS_NORESET only
                // stored it.
                NativeDisplayConfig.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
                _logger.Information("Set {Device} as primary display", targetGdiName);
            }
            else
            {
                _logger.Warning("ChangeDisplaySettingsEx for primary failed with {Result}", changeResult);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to set primary display (non-fatal)");
        }
    }

    /// <summary>
    /// Returns one readable line per display for the wrapper's display list, without taking the
    /// display gate. An enumeration failure returns the entries gathered so far.
    /// </summary>
    public List<string> GetConnectedDisplayNames()
    {
        var displays = new List<string>();
        try
        {
            foreach (var display in WinDisplay.GetDisplays())
            {
                try
                {
                    var targetInfo = display.ToPathDisplayTarget();
                    // Prefers the monitor's friendly name and falls back to the wrapper's
                    // DisplayName when there is no path target or no friendly name.
                    var friendly = targetInfo?.FriendlyName ?? display.DisplayName;
                    var setting = display.CurrentSetting;
                    // Example entry: a 2560x1440 display at 144 Hz gives "Name (2560x1440 @
                    // 144Hz)".
                    displays.Add($"{friendly} ({setting.Resolution.Width}x{setting.Resolution.Height} @ {setting.Frequency}Hz)");
                }
                catch
                {
                    // If the current setting or the path target cannot be read, only the bare
                    // display name is added.
                    displays.Add(display.DisplayName);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to enumerate displays");
        }

        // Returns whatever entries were collected before any failure; if nothing could be listed,
        // the list is empty.
        return displays;
    }

    /// <summary>
    /// Removes the trailing interface suffix that begins at the last "#{". Null or empty input
    /// returns an empty string.
    /// </summary>
    private static string StripGuidSuffix(string devicePath)
    {
        if (string.IsNullOrEmpty(devicePath)) return string.Empty;
        // The search is ordinal. Example: A#B#C&UID7#{g} becomes A#B#C&UID7.
        var idx = devicePath.LastIndexOf("#{", StringComparison.Ordinal);
        // A suffix found at index 0 or not found at all leaves the path unchanged, so the result
        // is never empty for non-empty input.
        return idx > 0 ? devicePath.Substring(0, idx) : devicePath;
    }

    /// <summary>
    /// Removes the last "&amp;UID" segment, ignoring case, so the same monitor can match when only
    /// its instance number changes. Expects the GUID already stripped.
    /// </summary>
    private static string StripUidSuffix(string pathWithoutGuid)
    {
        if (string.IsNullOrEmpty(pathWithoutGuid)) return string.Empty;
        // Example: A#B#C&UID7 becomes A#B#C. Anything after the UID is dropped as well, and a path
        // without "&UID" is returned unchanged.
        var idx = pathWithoutGuid.LastIndexOf("&UID", StringComparison.OrdinalIgnoreCase);
        return idx > 0 ? pathWithoutGuid.Substring(0, idx) : pathWithoutGuid;
    }
}
