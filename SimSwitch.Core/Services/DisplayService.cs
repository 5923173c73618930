using Serilog;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;
using SimSwitch.Display;
using SimSwitch.Display.NvApi;

namespace SimSwitch.Core.Services;

/// <summary>
/// Service for capturing and restoring display configurations.
/// Uses WindowsDisplayManager for positions/primary/refresh/scaling
/// and NvidiaDisplayManager for Mosaic state.
/// </summary>
public class DisplayService : IDisplayService
{
    private readonly ILogger _logger = Log.ForContext<DisplayService>();
    private readonly NvidiaDisplayManager _nvidiaManager = new();
    private readonly NvidiaFallbackHandler _fallbackHandler;
    private readonly WindowsDisplayManager _windowsManager = new();

    /// <summary>
    /// True while a display switch is in progress.
    /// </summary>
    public bool IsDisplayOperationInProgress => DisplayCallGate.IsBusy;

    public DisplayService()
    {
        _fallbackHandler = new NvidiaFallbackHandler(_nvidiaManager);
    }

    /// <summary>
    /// Captures the current display configuration.
    /// </summary>
    /// <returns>A DisplayConfiguration record with the captured state</returns>
    public DisplayConfiguration CaptureCurrentState()
    {
        // Fails fast with an exception if another display call holds the gate for more than 5s,
        // instead of reading state while it is changing.
        using var lease = DisplayCallGate.TryEnter(TimeSpan.FromSeconds(5), "Display capture")
            ?? throw new DisplayGateBusyException("Display capture");

        var config = new DisplayConfiguration
        {
            CapturedAt = DateTime.UtcNow
        };

        if (_nvidiaManager.Initialize())
        {
            try
            {
                var mosaicState = _nvidiaManager.CaptureCurrentMosaicState();

                config.IsMosaicEnabled = mosaicState.IsMosaicEnabled;
                config.MosaicRows = mosaicState.Rows;
                config.MosaicColumns = mosaicState.Columns;
                config.SerializedGridTopologies = mosaicState.SerializedData;
                // DriverVersion holds the GPU name returned by the manager.
                config.DriverVersion = _nvidiaManager.GetGpuName();
            }
            catch (Exception ex)
            {
                // Surround state is part of the layout - an incomplete capture would silently save a
                // Extended snapshot under a Surround-looking name. Fail instead.
                _logger.Error(ex, "NVIDIA Mosaic capture failed - refusing to capture an incomplete layout");
                throw new InvalidOperationException(
                    "Could not read the NVIDIA Surround state (" + ex.Message + "). " +
                    "The display layout was not captured - please try again.", ex);
            }
        }
        else
        {
            _logger.Warning("NVIDIA API not available, skipping Mosaic capture");
        }

        // Capture Windows display state (positions, refresh rate, scaling, primary)
        // This is independent of NVIDIA - works even if NVIDIA API fails
        try
        {
            var windowsState = _windowsManager.CaptureCurrentState();
            config.SerializedPathInfos = windowsState.SerializedPathData;
            config.PrimaryDisplayDevicePath = windowsState.PrimaryDevicePath;
            config.Monitors = ToMonitorInfos(windowsState);
        }
        catch (Exception ex)
        {
            // Without positions a restore would skip them and still report success. Fail instead.
            _logger.Warning(ex, "Failed to capture Windows display state");
            throw new InvalidOperationException(
                "Could not read the Windows display layout (" + ex.Message + "). " +
                "The display layout was not captured - please try again.", ex);
        }

        var monitorNames = string.Join(", ", config.Monitors.Select(m =>
            $"{m.FriendlyName ?? "Unknown"} {m.ResolutionWidth}x{m.ResolutionHeight}{(m.IsPrimary ? " [Primary]" : "")}"));

        config.Description = config.IsMosaicEnabled
            ? $"Surround {config.MosaicColumns}x{config.MosaicRows} | {monitorNames}"
            : $"Extended | {monitorNames}";

        return config;
    }

    /// <summary>
    /// Snapshots the currently-connected monitors (GDI + EDID friendly names) WITHOUT changing any
    /// display state. Used for the grid-topology monitor pickers.
    /// </summary>
    public List<MonitorInfo> GetCurrentMonitors()
    {
        // Enumerating monitors here still goes through the gate, so it never overlaps a switch. It
        // fails after 2s.
        using var lease = DisplayCallGate.TryEnter(TimeSpan.FromSeconds(2), "Monitor list")
            ?? throw new DisplayGateBusyException("Monitor list");

        return ToMonitorInfos(_windowsManager.CaptureCurrentState());
    }

    private static List<MonitorInfo> ToMonitorInfos(WindowsDisplayState windowsState) => windowsState.Monitors.Select(m => new MonitorInfo
    {
        DevicePath = m.DevicePath,
        FriendlyName = m.FriendlyName,
        ResolutionWidth = m.Width,
        ResolutionHeight = m.Height,
        RefreshRate = m.RefreshRate,
        PositionX = m.PositionX,
        PositionY = m.PositionY,
        IsPrimary = m.IsPrimary,
    }).ToList();
    /// <summary>
    /// Returns a result that says "don't touch the display layout right now". Shown when another display operation is
    /// still running — almost always a hung NVIDIA driver call from an earlier timed-out switch. It is UNSAFE to issue
    /// any further NVIDIA calls in that state (that’s what crashes the driver and reboots the machine), and SimSwitch
    /// cannot cancel the stuck call — so the only real fix is a reboot to clear the driver.
    /// </summary>
    private static DisplaySwitchResult BusyResult() => new()
    {
        Success = false,
        ErrorMessage = DisplayCallGate.BusyMessage,
        RequiresManualIntervention = true
    };

    /// <summary>
    /// Applies a saved display state from a config file (for tray restore).
    /// </summary>
    /// <param name="snapshot">The captured display configuration</param>
    /// <param name="settleDelayMs">Delay in ms after Mosaic change to let displays detect connections (default: 500)</param>
    /// <returns>Result with success status and optionally the updated grid topologies</returns>
    public DisplaySwitchResult ApplyState(DisplayConfiguration snapshot, int settleDelayMs = 500)
    {
        _logger.Information("Applying display state: {Description}", snapshot.Description);

        // Safety gate: refuse to touch the display if a previous switch left NVIDIA tasks running. Issuing a
        // second driver call on top of one that hasn't returned is exactly what crashes the driver and reboots the PC.
        if (NvApiTaskRegistry.HasActiveTasks)
        {
            _logger.Warning("Abandoned NvAPI tasks from previous switch still running — waiting up to 90s before starting...");
            // Waits before taking the gate. A driver call that never returned cannot be cancelled,
            // so starting a new one is refused.
            if (!NvApiTaskRegistry.WaitForAllTasks(TimeSpan.FromSeconds(90)))
            {
                _logger.Error("Abandoned NvAPI tasks STILL running after 90s — refusing to start display switch");
                return new DisplaySwitchResult
                {
                    Success = false,
                    ErrorMessage = "Previous display operation still running in NVIDIA driver. Please wait and try again.",
                    RequiresManualIntervention = true
                };
            }
            _logger.Information("All abandoned NvAPI tasks finished — safe to proceed");
        }

        // Hold the process-wide call gate for the whole apply. Only one thread may touch the display at a time — a
        // second concurrent driver call is what hung the NVIDIA driver and crashed the save/restore flow.
        using var gateLease = DisplayCallGate.TryEnter(DisplayCallGate.DefaultAcquireTimeout, "Display ApplyState");
        // Null means another operation held the gate for the whole default timeout.
        if (gateLease == null)
        {
            _logger.Error("Display call gate still held — refusing to start display switch");
            return BusyResult();
        }

        // Save cursor position - moving monitors may trigger warp-to-new-display
        // We need to restore it when done
        var (cursorX, cursorY) = _windowsManager.SaveCursorPosition();

        // Initialize NVIDIA API
        var nvidiaInitialized = _nvidiaManager.Initialize();

        // ALWAYS enable all monitors when target requires NVIDIA Surround.
        // GDI-disabled monitors are NOT visible to NVIDIA API — we must enable
        // them first, wait for Windows to stabilize, THEN create the Surround grid.
        // Active Surround with extra monitors: skip entirely (corrupts the grid)
        // Inactive Surround with active extras: must enable + wait, but skip break/create cycle
        if (snapshot.IsMosaicEnabled && !nvidiaInitialized)
        {
            _logger.Error("Target layout requires NVIDIA Surround but the NVIDIA API could not be initialized");
            return new DisplaySwitchResult
            {
                Success = false,
                ErrorMessage = "This layout uses NVIDIA Surround, but the NVIDIA API could not be initialized. " +
                               "Check the NVIDIA driver and try again."
            };
        }

        // "== true" treats an unknown (null) Mosaic state as not active, so the enable path below
        // runs.
        if (snapshot.IsMosaicEnabled && (_nvidiaManager.IsMosaicCurrentlyEnabled() == true))
        {
            _logger.Information("Surround is already active — skipping pre-Mosaic monitor enable");
        }
        else if (snapshot.IsMosaicEnabled)
        {
            // Check how many monitors are currently active
            var activeNames = _windowsManager.GetConnectedDisplayNames();
            // Example: a 3x1 Surround profile that lists 2 monitors needs 3 + 1 = 4 active
            // displays. Each entry in Monitors beyond the first is counted as an extra outside the
            // grid, and a profile with no monitors still counts 0 extras instead of -1.
            var gridNeeded = snapshot.MosaicRows * snapshot.MosaicColumns;
            var expectedExtras = Math.Max(0, snapshot.Monitors.Count - 1);
            var totalNeeded = gridNeeded + expectedExtras;

            if (activeNames.Count >= totalNeeded)
            {
                _logger.Information(
                    "All {Active} monitors already active (need {Needed}), skipping pre-Mosaic enable",
                    activeNames.Count, totalNeeded);
            }
            else
            {
                _logger.Information(
                    "Only {Active}/{Needed} monitors active, enabling all before Mosaic",
                    activeNames.Count, totalNeeded);
                try
                {
                    _windowsManager.EnableAllMonitors();
                    var waitTotal = System.Diagnostics.Stopwatch.StartNew();
                    var currentCount = 0;
                    // Polls once per second for up to 15s. The loop only stops early when enough
                    // displays appear, so on timeout it logs a warning and still attempts Mosaic.
                    while (waitTotal.ElapsedMilliseconds < 15000)
                    {
                        Thread.Sleep(1000);
                        currentCount = _windowsManager.GetConnectedDisplayNames().Count;
                        if (currentCount >= totalNeeded)
                        {
                            _logger.Information(
                                "All {Count} monitors detected after {ElapsedMs}ms",
                                currentCount, waitTotal.ElapsedMilliseconds);
                            break;
                        }
                        _logger.Debug("Waiting for monitors: {Current}/{Needed} after {ElapsedMs}ms",
                            currentCount, totalNeeded, waitTotal.ElapsedMilliseconds);
                    }
                    if (currentCount < totalNeeded)
                    {
                        _logger.Warning(
                            "Only {Current}/{Needed} monitors detected after {MaxMs}ms — Mosaic may fail",
                            currentCount, totalNeeded, 15000);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Pre-Mosaic monitor enable failed, attempting Mosaic anyway");
                }
            }
        }

        // Starts as true so that when the NVIDIA apply throws or is skipped, the settle delay and
        // signal refreshes below still run.
        var mosaicStateChanged = true;
        try
        {
            if (nvidiaInitialized)
            {
                var mosaicStateForApply = new NvidiaMosaicState
                {
                    IsMosaicEnabled = snapshot.IsMosaicEnabled,
                    Rows = snapshot.MosaicRows,
                    Columns = snapshot.MosaicColumns,
                    SerializedData = snapshot.SerializedGridTopologies
                };

                var mosaicResult = _nvidiaManager.ApplyMosaicState(mosaicStateForApply);
                // Settle delay and signal refreshes later depend on whether the driver actually
                // changed state.
                mosaicStateChanged = mosaicResult.StateChanged;

                if (!mosaicResult.Success)
                {
                    _logger.Warning("NVIDIA Mosaic apply failed: {Error}. Trying fallback...", mosaicResult.ErrorMessage);

                    // Fallback: disable Mosaic cleanly, then enable ALL monitors (NVIDIA and GDI paths),
                    // wait for Windows to confirm, THEN re-enable Mosaic.
                    var fallbackGridTopologies = DeserializeSavedGrids(snapshot.SerializedGridTopologies);
                    // The fallback receives the abandoned driver task so it can take that call
                    // into account. Grids that fail to deserialize are passed as null rather than
                    // stopping the fallback.
                    var fallback = _fallbackHandler.TryFallback(snapshot.IsMosaicEnabled, mosaicResult.AbandonedTask, fallbackGridTopologies);

                    if (!fallback.Success)
                    {
                        return new DisplaySwitchResult
                        {
                            Success = false,
                            ErrorMessage = $"NVIDIA failed: {mosaicResult.ErrorMessage}. Fallback: {fallback.ErrorMessage}",
                            RequiresManualIntervention = fallback.RequiresManualIntervention
                        };
                    }
                }

                _logger.Information("Mosaic state applied (enabled={Enabled})", snapshot.IsMosaicEnabled);
            }
            else
            {
                _logger.Warning("NVIDIA API not available, skipping Mosaic apply");
            }
        }
        catch (DisplayGateBusyException ex)
        {
            // The NvAPI call is still holding the gate — two driver calls at once is what hung NVIDIA and rebooted the PC,
            // so report it as busy instead of issuing another one. A reboot is the only real recovery.
            _logger.Error(ex, "NVIDIA Mosaic apply stopped: display call gate lost");
            return BusyResult();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "NVIDIA Mosaic apply threw exception");
            // NVIDIA failed (task timeout, access fault, driver busy, etc.)
            // Still trigger NVIDIA fallback to disable Mosaic and enable all monitors
            var fallbackGridTopologies = DeserializeSavedGrids(snapshot.SerializedGridTopologies);
            // No abandoned task is known here because the apply threw instead of returning a
            // result.
            var fallback = _fallbackHandler.TryFallback(snapshot.IsMosaicEnabled, primaryTimedOutTask: null, fallbackGridTopologies);

            if (!fallback.Success)
            {
                return new DisplaySwitchResult
                {
                    Success = false,
                    ErrorMessage = $"Display switch failed: {ex.Message}",
                    RequiresManualIntervention = fallback.RequiresManualIntervention
                };
            }
        }

        // After Mosaic changes (especially disabling), lingering driver tasks from a timed-out apply may still
        // be running. Wait for them to drain before Windows mode calls, or SetDisplayConfig overlaps driver state.
        if (NvApiTaskRegistry.HasActiveTasks)
        {
            _logger.Warning("NvAPI tasks still running after Mosaic apply — waiting up to 30s...");
            if (!NvApiTaskRegistry.WaitForAllTasks(TimeSpan.FromSeconds(30)))
            {
                _logger.Error("NvAPI tasks still running after 30s — aborting before any further display calls");
                return BusyResult();
            }
        }

        // The NVIDIA Mosaic call drained while we waited for its tasks, so try to take the gate back for the rest of the
        // apply. If the gate is STILL held, stop here rather than issuing another concurrent call — that is what crashed.
        if (!DisplayCallGate.EnsureHeld(DisplayCallGate.DefaultAcquireTimeout, "Display ApplyState"))
        {
            return BusyResult();
        }

        // Re-capture grid topologies after applying Mosaic so the profile gets updated data
        string? updatedGridTopologies = null;
        if (snapshot.IsMosaicEnabled)
        {
            NvidiaMosaicState? freshCapture = null;
            try
            {
                freshCapture = _nvidiaManager.CaptureCurrentMosaicState();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to re-capture grid topologies (non-fatal)");
            }

            // A null capture means the re-read failed, which is non-fatal. Only a successful read
            // that shows Surround off counts as failure.
            if (freshCapture is not null && !freshCapture.IsMosaicEnabled)
            {
                _logger.Error("Target is Surround but NVIDIA reports Surround is not active after apply");
                return new DisplaySwitchResult
                {
                    Success = false,
                    ErrorMessage = "NVIDIA Surround did not turn on. Try again, or enable Surround manually in NVIDIA Control Panel."
                };
            }

            // Only accept the fresh capture if its shape matches the profile's saved grid — otherwise a Mosaic
            // enumeration hiccup (or a temporarily-missing display) would clobber a good profile with a bad one.
            if (freshCapture is not null && SurroundShapeMatches(freshCapture.SerializedData, snapshot.SerializedGridTopologies))
            {
                updatedGridTopologies = freshCapture.SerializedData;
            }
            else if (freshCapture is not null)
            {
                _logger.Warning("Re-captured Surround grid does not match the profile's saved grid — keeping saved grid data");
            }
        }

        // Wait for displays to settle after Mosaic change (new monitors need time to enumerate)
        // Skip when Mosaic state unchanged — no monitors appeared/disappeared, Windows applies
        // resolution/position changes immediately without needing a 500ms settle.
        if (settleDelayMs > 0 && mosaicStateChanged)
        {
            _logger.Information("Mosaic state changed — waiting {SettleMs}ms for displays to settle", settleDelayMs);
            Thread.Sleep(settleDelayMs);
        }
        else if (!mosaicStateChanged)
        {
            _logger.Information("Mosaic state unchanged — skipping {SettleMs}ms settle delay", settleDelayMs);
        }

        // Force a full display signal refresh after Mosaic change.
        // Extended→Surround: monitors power on but driver needs a nudge to start the signal.
        // Surround→Extended: Mosaic group is dismantled but hardware connections stay "warm";
        //   the refresh cycles output state so Windows sees a clean add (topology flexibility).
        if (mosaicStateChanged)
        {
            var direction = snapshot.IsMosaicEnabled ? "enable" : "disable";
            _logger.Information("Refreshing display signal after Mosaic {Direction} to wake any black monitors", direction);
            _windowsManager.RefreshDisplaySignal();
        }

        // Apply Windows display positions, primary, refresh rate, scaling
        // These are ALWAYS applied regardless of Mosaic success/failure
        // because the user expects their configured resolutions and layout.
        var windowsPositionFailed = false;
        string? windowsPositionError = null;
        try
        {
            if (!string.IsNullOrEmpty(snapshot.SerializedPathInfos))
            {
                var windowsState = new WindowsDisplayState
                {
                    SerializedPathData = snapshot.SerializedPathInfos,
                    PrimaryDevicePath = snapshot.PrimaryDisplayDevicePath
                };
                // Monitors may be force-enabled or disabled only for an Extended target; for Surround the
                // NVIDIA grid owns which monitors are on.
                // Surround path: SetDisplayConfig can fail with ERROR_GENERAL_APP_EXIT_FAILURE after Mosaic changes.
                // Treat it as non-fatal — NVIDIA already set correct resolutions/positions through the Mosaic display grid.
                var windowsResult = _windowsManager.ApplyState(windowsState, allowTopologyReset: !snapshot.IsMosaicEnabled);
                if (!windowsResult.Success)
                {
                    if (snapshot.IsMosaicEnabled)
                    {
                        // Expected failure — Mosaic configuration already applied correct state through the Mosaic display grid
                        _logger.Debug("Windows position apply skipped — Mosaic managing layout");
                    }
                    else
                    {
                        _logger.Warning("Windows display position restore failed: {Error}", windowsResult.ErrorMessage);
                        windowsPositionFailed = true;
                        windowsPositionError = windowsResult.ErrorMessage;
                    }
                }
                else
                {
                    _logger.Debug("Windows display positions applied");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to apply Windows display positions");
            // For Surround targets, failure to apply Windows positions does not fail the switch.
            if (!snapshot.IsMosaicEnabled)
            {
                windowsPositionFailed = true;
                windowsPositionError = ex.Message;
            }
        }

        // Restore cursor position after display operations complete
        // The target monitor may have moved, so we restore directly without screen clamping
        try
        {
            _windowsManager.RestoreCursorPosition(cursorX, cursorY);
        }
        catch
        {
            // Ignore cursor restore errors - non-critical
        }

        // After grid topology restore, displays may need extra time to signal properly
        // Second refresh cycle after Windows position apply
        if (mosaicStateChanged)
        {
            try
            {
                _logger.Information("Second display signal refresh after position apply");
                _windowsManager.RefreshDisplaySignal();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Second signal refresh failed (non-fatal)");
            }

            // Delayed third refresh — some monitors (especially ASUS) need extra time
            // after topology flexibility to report their black pixel vs connection issue.
            // Skip context capture to avoid deadlock with UI thread Dispatcher.
            using (ExecutionContext.SuppressFlow())
            {
                // Copied to locals so the lambda captures only what it uses.
                var wm = _windowsManager;
                var log = _logger;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Refreshes fire at roughly 5s and 10s after the second refresh. Any
                        // exception is logged at debug level and then ignored.
                        await Task.Delay(5000);
                        log.Information("Delayed display signal refresh (5s post-topology)");
                        wm.RefreshDisplaySignal();
                        await Task.Delay(5000);
                        log.Information("Delayed display signal refresh (10s post-topology)");
                        wm.RefreshDisplaySignal();
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex, "Delayed signal refresh failed (non-fatal)");
                    }
                });
            }
        }

        // Grid data that was re-captured is still returned on failure, so the caller can update
        // the profile.
        if (windowsPositionFailed)
        {
            return new DisplaySwitchResult
            {
                Success = false,
                ErrorMessage = $"Display positions could not be restored: {windowsPositionError}",
                UpdatedGridTopologies = updatedGridTopologies
            };
        }

        return new DisplaySwitchResult { Success = true, UpdatedGridTopologies = updatedGridTopologies };
    }

    public List<string> GetConnectedDisplayNames()
    {
        try
        {
            return _windowsManager.GetConnectedDisplayNames();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to get connected display names");
            // The placeholder entry means callers never receive an empty list when detection
            // throws.
            return ["Error detecting displays"];
        }
    }

    /// <summary>
    /// Returns null when saved data is missing or invalid. The fallback then runs without saved
    /// grids.
    /// </summary>
    private NvMosaicGridTopoV2[]? DeserializeSavedGrids(string? serializedGridTopologies)
    {
        if (!GridTopologySerializable.TryDeserialize(serializedGridTopologies, out var grids, out var error))
        {
            _logger.Warning("Saved grid topologies unavailable for fallback: {Error}", error);
            return null;
        }

        return grids.Select(g => g.ToNative()).ToArray();
    }

    /// <summary>
    /// True when the freshly captured Surround grid has the same shape (grid dimensions + display count) as the one
    /// on the profile. Used to decide whether to overwrite the profile's saved grid data.
    /// </summary>
    private static bool SurroundShapeMatches(string? freshJson, string? targetJson)
    {
        // If either side fails to parse, the fresh capture is rejected, which keeps the saved
        // grid.
        if (!GridTopologySerializable.TryDeserialize(freshJson, out var fresh, out _) ||
            !GridTopologySerializable.TryDeserialize(targetJson, out var target, out _))
        {
            return false;
        }

        // Only the first Surround grid on each side is compared. Non-Surround grids in the list
        // are ignored.
        var freshSurround = fresh.FirstOrDefault(g => g.IsSurround);
        var targetSurround = target.FirstOrDefault(g => g.IsSurround);
        return freshSurround is not null && targetSurround is not null &&
               freshSurround.Rows == targetSurround.Rows &&
               freshSurround.Columns == targetSurround.Columns &&
               freshSurround.Displays.Length == targetSurround.Displays.Length;
    }

}
