using System.Text.Json;
using Serilog;
using SimSwitch.Display.NvApi;

namespace SimSwitch.Display;

/// <summary>
/// Manages NVIDIA Mosaic (Surround) display topology configuration.
/// Provides full hardware-level display topology control that Windows OS alone cannot achieve.
/// </summary>
public class NvidiaDisplayManager
{
    private readonly ILogger _logger = Log.ForContext<NvidiaDisplayManager>();
    private bool _initialized;

    /// <summary>
    /// Enters the process-wide display gate (waiting up to
    /// <see cref="DisplayCallGate.DefaultAcquireTimeout"/>). Throws
    /// <see cref="DisplayGateBusyException"/> if another demand's hardware
    /// operation is still holding it.
    /// </summary>
    private static DisplayCallGate.Lease EnterGate(string operation)
    {
        // A null lease means the wait timed out while another operation still held the gate.
        return DisplayCallGate.TryEnter(DisplayCallGate.DefaultAcquireTimeout, operation)
            ?? throw new DisplayGateBusyException(operation);
    }

    /// <summary>
    /// Initializes the NVIDIA API. Must be called before any other operation.
    /// Runs under the display gate — returns false if another hardware
    /// operation is holding it.
    /// </summary>
    public bool Initialize()
    {
        // Once initialized, later calls return without taking the gate or touching the driver.
        if (_initialized)
            return true;

        using var lease = DisplayCallGate.TryEnter(DisplayCallGate.DefaultAcquireTimeout, "NvAPI Initialize");
        if (lease == null)
        {
            // A busy gate returns false without throwing, unlike the methods that use EnterGate.
            return false;
        }

        try
        {
            NvApiNative.Initialize();

            var gpus = NvApiNative.EnumPhysicalGPUs();
            if (gpus.Length > 0)
            {
                _logger.Information("NVIDIA API initialized. GPU: {GpuName}",
                    NvApiNative.GetGpuFullName(gpus[0]));
            }
            else
            {
                _logger.Warning("NVIDIA API initialized but no GPUs found");
            }

            // The flag is set even when no GPU is found, so a missing GPU is not retried on the
            // next call.
            _initialized = true;
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to initialize NVIDIA API");
            return false;
        }
    }

    /// <summary>
    /// Re-initializes the NVAPI driver state by calling Unload+Initialize.
    /// Used when the driver appears corrupted (e.g., after repeated SetGridTopologies timeouts).
    /// Returns true if re-initialization succeeded.
    /// </summary>
    public bool Reinitialize()
    {
        using var _ = EnterGate("NvAPI Reinitialize");
        _logger.Information("Re-initializing NVIDIA API (Unload + Initialize)...");

        // Step 1: Unload (ignore errors - driver might already be bad)
        try
        {
            if (_initialized)
            {
                // Unload runs only when this instance initialized the API; otherwise the sequence
                // goes straight to Initialize.
                NvApiNative.Unload();
                _initialized = false;
                _logger.Information("NVIDIA API unloaded successfully");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "NvAPI_Unload failed (non-fatal, proceeding with Initialize)");
            // Clearing the flag makes a failed Unload still end in a fresh Initialize.
            _initialized = false; // Force re-init even if Unload failed
        }

        // Step 2: Brief pause for driver to fully settle after unload
        System.Threading.Thread.Sleep(1000);

        // Step 3: Re-initialize
        try
        {
            NvApiNative.Initialize();
            _initialized = true;
            _logger.Information("NVIDIA API re-initialized successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "NvAPI_Initialize failed after unload");
            return false;
        }
    }

    /// <summary>
    /// Checks if the NVIDIA driver is healthy by making a lightweight query.
    /// Returns false if the driver is in a corrupted state (e.g., cached EnumDisplayGrids crash).
    /// </summary>
    public bool CheckDriverHealth()
    {
        using var _ = EnterGate("NvAPI health check");
        try
        {
            // Any exception from the enumeration counts as unhealthy; the grid count itself is not
            // checked.
            var grids = NvApiNative.MosaicEnumDisplayGrids();
            _logger.Debug("Driver health check passed: {Count} grid topologies", grids.Length);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warning("Driver health check FAILED: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks whether Mosaic (Surround) is currently active in the driver.
    /// Used to avoid redundant enable/disable cycles.
    /// Returns null if the state cannot be determined.
    /// </summary>
    public bool? IsMosaicCurrentlyEnabled()
    {
        // Initialize takes and releases the gate before the state query takes it again.
        if (!Initialize())
            return null;

        using var lease = DisplayCallGate.TryEnter(DisplayCallGate.DefaultAcquireTimeout, "NvAPI Mosaic state query");
        if (lease == null)
            return null;

        try
        {
            var grids = NvApiNative.MosaicEnumDisplayGrids();
            // Same rule as capture: only a grid larger than 1x1 counts as active Surround.
            return grids.Any(g => g.Columns > 1 || g.Rows > 1);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not query current Mosaic state");
            return null;
        }
    }

    /// <summary>
    /// Gets the name of the primary NVIDIA GPU
    /// </summary>
    public string GetGpuName()
    {
        try
        {
            // The result of Initialize is ignored; if it failed, the GPU query below throws and
            // the name falls back to "Unknown".
            if (!_initialized)
                Initialize();

            using var _ = EnterGate("NvAPI GetGpuName");
            var gpus = NvApiNative.EnumPhysicalGPUs();
            return gpus.Length > 0
                ? NvApiNative.GetGpuFullName(gpus[0])
                : "Unknown";
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Captures the current Mosaic/Surround grid topology
    /// </summary>
    public NvidiaMosaicState CaptureCurrentMosaicState()
    {
        // The gate is taken before initializing, so the Initialize call below nests inside this
        // lease.
        using var _ = EnterGate("NvAPI Mosaic capture");
        if (!_initialized)
        {
            if (!Initialize())
                throw new InvalidOperationException("NVIDIA API could not be initialized");
        }

        try
        {
            var grids = NvApiNative.MosaicEnumDisplayGrids();
            _logger.Information("Captured {Count} grid topologies", grids.Length);

            // Any grid larger than 1x1 counts as Surround; a capture with only 1x1 grids is stored
            // as not enabled.
            var isMosaicEnabled = grids.Any(g => g.Columns > 1 || g.Rows > 1);

            var state = new NvidiaMosaicState
            {
                IsMosaicEnabled = isMosaicEnabled
            };

            if (isMosaicEnabled)
            {
                // Find the primary grid (the one with more than 1x1)
                var primaryGrid = grids.First(g => g.Columns > 1 || g.Rows > 1);

                state.Rows = (int)primaryGrid.Rows;
                state.Columns = (int)primaryGrid.Columns;
                state.TopologyDescription = $"{primaryGrid.Columns}x{primaryGrid.Rows} Mosaic ({primaryGrid.DisplaySettings.Width}x{primaryGrid.DisplaySettings.Height} @ {primaryGrid.DisplaySettings.Frequency}Hz)";

                _logger.Information("Mosaic is active: {Description}", state.TopologyDescription);
            }
            else
            {
                state.TopologyDescription = "Extended desktop (no Surround)";
                _logger.Information("Mosaic is not active (individual displays)");
            }

            // Map each connected display to the GPU that owns it, and read its
            // EDID serial (best effort — many displays expose no serial).
            var gpus = NvApiNative.EnumPhysicalGPUs();
            var (_, displayGpu) = EnumerateConnectedDisplays(gpus);

            var serializableTopologies = new GridTopologySerializable[grids.Length];
            for (int i = 0; i < grids.Length; i++)
            {
                serializableTopologies[i] = GridTopologySerializable.FromNative(grids[i]);

                foreach (var disp in serializableTopologies[i].Displays)
                {
                    // Serials are read at capture time so a later restore can find the same
                    // monitors after their display IDs change.
                    disp.EdidSerial = TryReadEdidSerial(gpus, displayGpu, disp.DisplayId);
                    if (disp.EdidSerial != null)
                        _logger.Information("  Display 0x{Id:X8} EDID serial: {Serial}",
                            disp.DisplayId, disp.EdidSerial);
                    else
                        _logger.Debug("  Display 0x{Id:X8} has no EDID serial", disp.DisplayId);
                }
            }

            // Identical monitors can share the same serial; such a serial
            // identifies nothing and must not be used for remapping.
            foreach (var duplicate in serializableTopologies
                         .SelectMany(g => g.Displays)
                         .Where(d => d.EdidSerial != null)
                         .GroupBy(d => d.EdidSerial!, StringComparer.OrdinalIgnoreCase)
                         .Where(g => g.Count() > 1))
            {
                _logger.Warning("EDID serial {Serial} is shared by {Count} displays — not saving it (remap will use display IDs/order)",
                    duplicate.Key, duplicate.Count());
                foreach (var disp in duplicate)
                    disp.EdidSerial = null;
            }

            state.SerializedData = JsonSerializer.Serialize(serializableTopologies, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            return state;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to capture NVIDIA Mosaic state");
            // The error is logged and rethrown, so callers must handle capture failure as an
            // exception.
            throw;
        }
    }

    /// <summary>
    /// Applies a Mosaic topology state
    /// </summary>
    public DisplayOperationResult ApplyMosaicState(NvidiaMosaicState targetState)
    {
        // The lease is held across initialize, enable or disable and verification, so no other
        // display operation runs between them.
        using var lease = DisplayCallGate.TryEnter(DisplayCallGate.DefaultAcquireTimeout, "NvAPI ApplyMosaicState");
        if (lease == null)
        {
            return new DisplayOperationResult
            {
                Success = false,
                ErrorMessage = DisplayCallGate.BusyMessage,
                RequiresManualIntervention = true
            };
        }

        // Initialize enters the gate again while this lease is held.
        if (!_initialized)
        {
            if (!Initialize())
                return new DisplayOperationResult
                {
                    Success = false,
                    ErrorMessage = "NVIDIA API could not be initialized"
                };
        }

        try
        {
            if (targetState.IsMosaicEnabled)
            {
                // Enable Surround
                return EnableMosaic(targetState);
            }
            else
            {
                // Disable Surround
                return DisableMosaic();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to apply NVIDIA Mosaic state");
            return new DisplayOperationResult
            {
                Success = false,
                ErrorMessage = $"NVIDIA API error: {ex.Message}",
                // A gate-busy failure means another hardware operation (possibly
                // one that timed out) is still inside the driver — retrying
                // immediately would just pile a third call onto it, so flag it
                // for the manual-intervention path
                RequiresManualIntervention = ex is DisplayGateBusyException
            };
        }
    }

    /// <summary>
    /// Enables Mosaic/Surround with the target topology.
    /// </summary>
    /// <remarks>
    /// Strategy: SetDisplayGrids directly (the only path that produces actual Surround).
    /// ResolveDisplayTopology returns success but only changes clone/extended-desktop mode —
    /// it does NOT produce Surround.
    /// </remarks>
    private DisplayOperationResult EnableMosaic(NvidiaMosaicState targetState)
    {
        _logger.Information("Enabling Mosaic topology: {Rows}x{Cols}", targetState.Rows, targetState.Columns);

        // First check driver health — if the driver is in a corrupted state
        // (e.g., EnumDisplayGrids crashes), reinitialize it via Unload+Initialize.
        if (!CheckDriverHealth())
        {
            _logger.Warning("Driver health check failed before EnableMosaic — attempting reinitialize...");
            // Reinitialize enters the gate as well, and its 1s pause plus the 2s here can add
            // about 3s to the enable.
            if (Reinitialize())
            {
                // Allow the driver more time to settle (2s vs 1s)
                System.Threading.Thread.Sleep(2000);
                // An unhealthy driver after reinitialize is only logged; the enable still runs and
                // its own checks decide the result.
                if (!CheckDriverHealth())
                {
                    _logger.Error("Driver still unhealthy after reinitialize — Mosaic enable will likely fail");
                }
                else
                {
                    _logger.Information("Driver healthy after reinitialize — proceeding with Mosaic enable");
                }
            }
            else
            {
                _logger.Error("NVIDIA reinitialize failed — Mosaic enable will likely fail");
            }
        }

        // ALWAYS skip SetGridTopologies fast path — empirical evidence shows it ALWAYS
        // fails with Device Parameter Mismatch after SetDisplayGrids has disabled Surround,
        // because Windows mode-set state changes invalidate the saved DisplayId assumptions.
        // Going straight to SetGridTopologies saves ~1s and avoids one failed driver call.
        _logger.Information("Skipping fast path (always fails after SetDisplayGrids disable), going straight to SetGridTopologies");

        // Deserialize saved grid topology data
        if (!GridTopologySerializable.TryDeserialize(targetState.SerializedData, out var savedGridData, out var parseError))
        {
            return new DisplayOperationResult { Success = false, ErrorMessage = parseError! };
        }

        // Determine the target shape early — the verification step and the
        // already-active early-out both need to know what Surround should look
        // like, regardless of which path succeeds
        var (targetRows, targetCols, targetCount) = GetTargetShape(savedGridData, targetState);

        // Early out: if the driver already reports exactly the target Surround
        // grid (same displays at the saved positions, same resolution/refresh),
        // re-applying it would only produce a brief black flash on all monitors
        try
        {
            var currentGrids = NvApiNative.MosaicEnumDisplayGrids();
            if (GridsMatchTarget(currentGrids, savedGridData))
            {
                _logger.Information("Current Mosaic topology already matches the target — nothing to do");
                return new DisplayOperationResult { Success = true, StateChanged = false };
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Could not compare current grids to target (continuing with enable)");
        }

        // Convert saved data to grid topologies (may become stale after driver changes)
        var gridsWithSavedIds = savedGridData.Select(g => g.ToNative()).ToArray();

        // Try with saved display IDs first
        var savedIdsResult = TrySetGridTopologies(gridsWithSavedIds, "saved IDs", targetRows, targetCols, targetCount);
        // An abandoned task means the driver call is still running; starting a second
        // SetDisplayGrids behind it would only queue another hung call, so the result is returned
        // instead of trying the remap.
        if (savedIdsResult.Success || savedIdsResult.AbandonedTask != null)
            return savedIdsResult;

        // Saved IDs were stale — remap (EDID serial when the monitors report
        // one, still-valid IDs or connection order otherwise)
        _logger.Information("Saved display IDs failed — attempting display ID remapping...");
        var remappedGrids = RemapDisplayIds(savedGridData);
        if (remappedGrids != null)
        {
            var remapResult = TrySetGridTopologies(remappedGrids, "remapped IDs", targetRows, targetCols, targetCount);
            // Same rule as the saved-ID attempt: an abandoned enable is never followed by another
            // driver call.
            if (remapResult.Success || remapResult.AbandonedTask != null)
                return remapResult;
        }

        return new DisplayOperationResult
        {
            Success = false,
            ErrorMessage = "SetGridTopologies failed with both saved and remapped display IDs"
        };
    }

    /// <summary>
    /// Determines the Surround shape to verify: from the saved Surround grid
    /// when present, otherwise from the capture-time state (single-grid
    /// captures have no grid entries at all).
    /// </summary>
    private static (int rows, int cols, int count) GetTargetShape(
        GridTopologySerializable[] gridData, NvidiaMosaicState targetState)
    {
        var surround = gridData.FirstOrDefault(g => g.IsSurround);
        return surround is null
            ? (targetState.Rows, targetState.Columns, targetState.Rows * targetState.Columns)
            : (surround.Rows, surround.Columns, surround.Displays.Length);
    }

    /// <summary>
    /// Reads the current Surround grid shape from the driver.
    /// Returns (0, 0, 0) when no multi-monitor grid is active.
    /// </summary>
    internal static (int rows, int cols, int count) GetSurroundShape(NvMosaicGridTopoV2[]? grids)
    {
        if (grids is null)
            return (0, 0, 0);

        foreach (var grid in grids)
        {
            // Only the first grid larger than 1x1 is reported; any further multi-monitor grids are
            // ignored.
            if (grid.Rows > 1 || grid.Columns > 1)
                return ((int)grid.Rows, (int)grid.Columns, (int)grid.DisplayCount);
        }

        return (0, 0, 0);
    }

    /// <summary>
    /// True when the driver reports a multi-monitor grid matching the
    /// specified shape. A non-positive dimension acts as a wildcard
    /// (used when only part of the shape is known, e.g. capture-time state).
    /// </summary>
    internal static bool HasSurroundGrid(NvMosaicGridTopoV2[] grids, int rows, int cols, int count)
    {
        return grids.Any(grid =>
            (grid.Rows > 1 || grid.Columns > 1) &&
            grid.DisplayCount > 1 &&
            (rows <= 0 || grid.Rows == rows) &&
            (cols <= 0 || grid.Columns == cols) &&
            (count <= 0 || grid.DisplayCount == count));
    }

    /// <summary>
    /// True when the driver's current grids already match the target exactly
    /// (same shape, same displays at the same positions, same resolution and
    /// refresh rate) — in that case an enable would only black out the
    /// monitors for no reason.
    /// </summary>
    private static bool GridsMatchTarget(NvMosaicGridTopoV2[] current, GridTopologySerializable[] target)
    {
        // A target with no multi-monitor grid never counts as a match, so this early-out applies
        // only to enabling Surround.
        if (current.Length != target.Length || !target.Any(t => t.IsSurround))
            return false;

        var remaining = current.ToList();
        foreach (var t in target)
        {
            // Each current grid can satisfy only one target grid because it is removed after
            // matching, so two identical target grids need two identical current grids.
            int idx = remaining.FindIndex(c =>
                c.Rows == t.Rows &&
                c.Columns == t.Columns &&
                c.DisplayCount == t.Displays.Length &&
                Enumerable.Range(0, t.Displays.Length).All(i => c.Displays[i].DisplayId == t.Displays[i].DisplayId) &&
                (t.ResolutionWidth <= 0 || c.DisplaySettings.Width == t.ResolutionWidth) &&
                (t.ResolutionHeight <= 0 || c.DisplaySettings.Height == t.ResolutionHeight) &&
                (t.Frequency <= 0 || c.DisplaySettings.Frequency == t.Frequency));

            if (idx < 0)
                return false;
            remaining.RemoveAt(idx);
        }

        return true;
    }

    /// <summary>
    /// Attempts SetDisplayGrids and verifies the result at the driver level.
    /// Only a busy display gate is thrown — any other failure is returned as a
    /// failed DisplayOperationResult, because the enable path must always be
    /// able to fall through to the remapping fallback.
    /// </summary>
    private DisplayOperationResult TrySetGridTopologies(
        NvMosaicGridTopoV2[] grids, string description,
        int targetRows, int targetCols, int targetCount)
    {
        try
        {
            _logger.Information("Trying SetGridTopologies with {Description}...", description);

            // Run on task thread with 20-second timeout.
            // Guards against NVAPI driver hangs - observed as indefinite blocking
            // on systems experiencing driver issues or race conditions.
            // 20s is shorter than DisableMosaic's 30s because Enable converges faster
            // than Disable, and shorter timeouts mean fallback paths run sooner.
            var outcome = DisplayCallGate.RunNative(
                () => NvApiNative.MosaicSetDisplayGrids(grids, NvMosaicSetDisplayTopoFlag.NoFlag),
                TimeSpan.FromSeconds(20),
                $"SetDisplayGrids (enable, {description})",
                out var abandoned);

            // On timeout the native call may still be running; the abandoned task goes back to the
            // caller so nothing else enters the driver behind it.
            if (!outcome)
            {
                _logger.Warning("SetGridTopologies timed out after 20s ({Description})", description);
                return new DisplayOperationResult
                {
                    Success = false,
                    ErrorMessage = $"NVAPI_TIMEOUT: SetDisplayGrids (enable, {description}) timed out",
                    AbandonedTask = abandoned
                };
            }

            // The driver can report success while never applying the grid,
            // so confirm the Surround grid is actually active before declaring victory.
            if (!VerifySurroundActive(targetRows, targetCols, targetCount))
            {
                return new DisplayOperationResult
                {
                    Success = false,
                    ErrorMessage = $"SetDisplayGrids ({description}) returned success but the " +
                                   $"{targetCols}x{targetRows} Surround grid is not active"
                };
            }

            _logger.Information("Mosaic topology applied via SetGridTopologies ({Description})", description);
            return new DisplayOperationResult { Success = true };
        }
        catch (Exception ex) when (ex is not DisplayGateBusyException)
        {
            _logger.Warning(ex, "SetGridTopologies with {Description} failed: {Error}", description, ex.Message);
            return new DisplayOperationResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Queries the driver after an enable and confirms the expected Surround
    /// grid is present. Returns false (rather than throwing) if the query
    /// itself fails.
    /// </summary>
    private bool VerifySurroundActive(int rows, int cols, int count)
    {
        // Give the driver a moment to latch the new grid before querying
        Thread.Sleep(500);

        try
        {
            var grids = NvApiNative.MosaicEnumDisplayGrids();
            if (HasSurroundGrid(grids, rows, cols, count))
            {
                _logger.Information("Verification passed: {Cols}x{Rows} Surround grid with {Count} displays is active",
                    cols, rows, count);
                return true;
            }

            _logger.Warning("Verification FAILED: no {Cols}x{Rows} Surround grid with {Count} displays after enable",
                cols, rows, count);
            return false;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Post-enable verification query failed");
            return false;
        }
    }

    /// <summary>
    /// Enumerates all displays connected across every GPU (de-duplicated by
    /// display ID) and maps each display ID to the GPU that owns it.
    /// NvAPI_GetConnectedDisplayIds only returns displays driven by that
    /// specific GPU, so the GPU is needed for the follow-up EDID query.
    /// </summary>
    private (List<NvGpuDisplayIds> connected, Dictionary<uint, NvPhysicalGpuHandle> displayGpu) EnumerateConnectedDisplays(
        NvPhysicalGpuHandle[] gpus)
    {
        var connected = new List<NvGpuDisplayIds>();
        var displayGpu = new Dictionary<uint, NvPhysicalGpuHandle>();

        foreach (var gpu in gpus)
        {
            try
            {
                foreach (var display in NvApiNative.GetConnectedDisplayIds(gpu))
                {
                    // A display reported by more than one GPU is kept once, bound to the first GPU
                    // that reported it.
                    if (displayGpu.TryAdd(display.DisplayId, gpu))
                        connected.Add(display);
                }
            }
            catch (Exception ex)
            {
                // A GPU that fails to enumerate is skipped, so its displays are treated as absent
                // and are not remapped.
                _logger.Debug(ex, "Could not enumerate connected displays for a GPU");
            }
        }

        return (connected, displayGpu);
    }

    /// <summary>
    /// Reads the EDID block of a display and extracts the serial number.
    /// Returns null if the display has no serial-equipped EDID or the EDID
    /// cannot be read.
    /// </summary>
    private string? TryReadEdidSerial(
        NvPhysicalGpuHandle[] gpus, Dictionary<uint, NvPhysicalGpuHandle> displayGpu, uint displayId)
    {
        IEnumerable<NvPhysicalGpuHandle> candidates;
        if (displayGpu.TryGetValue(displayId, out var owner))
            candidates = Enumerable.Concat(new[] { owner }, gpus.Where(g => g.Handle != owner.Handle));
        else
            candidates = gpus;

        foreach (var gpu in candidates)
        {
            try
            {
                return NvApiNative.ParseEdidSerial(NvApiNative.GetEdid(gpu, displayId).Data);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "  Could not read EDID for display 0x{Id:X8} on a GPU", displayId);
            }
        }

        return null;
    }

    /// <summary>
    /// Regenerates Mosaic topology using currently connected displays,
    /// re-identifying each display by the EDID serial captured at save time
    /// when available, and by still-valid display IDs or connection order
    /// otherwise. Windows assigns new display IDs each session, so the saved
    /// IDs are often stale afterward.
    /// </summary>
    private NvMosaicGridTopoV2[]? RemapDisplayIds(GridTopologySerializable[] savedGridData)
    {
        try
        {
            var gpus = NvApiNative.EnumPhysicalGPUs();
            if (gpus.Length == 0)
            {
                _logger.Warning("No GPUs found for display ID remapping");
                return null;
            }

            var (connectedDisplays, displayGpu) = EnumerateConnectedDisplays(gpus);

            _logger.Information("Currently connected displays for remapping:");
            foreach (var display in connectedDisplays)
            {
                _logger.Information("  ID=0x{Id:X8} Type={Type} Connected={Conn} Physical={Phys} Active={Active}",
                    display.DisplayId,
                    display.ConnectorType,
                    display.IsConnected,
                    display.IsPhysicallyConnected,
                    display.IsActive);
            }

            // Accept ALL connected displays for remapping, not just Active ones.
            // After SetDisplayGrids disable, displays enter "connected but inactive" state
            // which an IsActive filter would reject.
            var candidateDisplays = connectedDisplays.Where(d => d.IsConnected).ToArray();
            if (candidateDisplays.Length == 0)
            {
                _logger.Warning("No connected displays found");
                return null;
            }

            // Find the surround grid from saved data
            var surroundGrid = savedGridData.FirstOrDefault(g => g.IsSurround);
            if (surroundGrid == null)
            {
                _logger.Warning("No multi-monitor grid found in saved data to remap");
                return null;
            }

            int requiredCount = surroundGrid.Displays.Length;
            var candidateDisplayIds = candidateDisplays.Select(d => d.DisplayId).ToHashSet();

            // Build the display ID mapping ONLY from currently-connected displays —
            // the request must not include IDs that aren't currently connected.
            //
            // Identity matching priority:
            //   1. EDID serial → if serial present and maps to currently connected display
            //   2. Display ID kept → existing connected display still has its old ID
            //   3. Order-based fallback → next unused connected display

            // Read EDID serials of the currently connected displays
            var serialToCurrentId = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            var duplicateCurrentSerials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var display in candidateDisplays)
            {
                var currentSerial = TryReadEdidSerial(gpus, displayGpu, display.DisplayId);
                if (currentSerial != null)
                {
                    _logger.Information("  Current display 0x{Id:X8} EDID serial: {Serial}",
                        display.DisplayId, currentSerial);

                    // Two connected displays sharing a serial (identical
                    // monitors) make the serial identify nothing — never
                    // match on it
                    if (!duplicateCurrentSerials.Contains(currentSerial) &&
                        !serialToCurrentId.TryAdd(currentSerial, display.DisplayId))
                    {
                        _logger.Warning("  EDID serial {Serial} is reported by multiple displays — ignoring it for matching",
                            currentSerial);
                        // TryAdd failing means this serial was already mapped to another display;
                        // the first entry is removed so the serial matches neither display.
                        serialToCurrentId.Remove(currentSerial);
                        duplicateCurrentSerials.Add(currentSerial);
                    }
                }
            }

            var usedIds = new HashSet<uint>();

            // The Surround display IDs from the saved state: these IDs are what
            // the saved grid references, so an unmatched 1x1 saved display must
            // NOT fall back into one of them, nor into a display whose EDID
            // serial identifies it as part of the Surround layout.
            var savedSurroundIds = surroundGrid.Displays.Select(d => d.DisplayId).ToHashSet();
            var savedSurroundSerials = surroundGrid.Displays
                .Where(d => d.EdidSerial != null)
                .Select(d => d.EdidSerial!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var gridIdMap = new Dictionary<GridTopologySerializable, uint>();
            var unmatchedOneByOnes = new List<GridTopologySerializable>();

            // The 1x1 grids are matched before the Surround grid, so the Surround slots are filled
            // only from displays the 1x1 grids did not take.
            foreach (var grid in savedGridData.Where(g => !g.IsSurround))
            {
                var disp = grid.Displays[0];

                if (disp.EdidSerial != null &&
                    serialToCurrentId.TryGetValue(disp.EdidSerial, out uint currentIdByEdid) &&
                    !usedIds.Contains(currentIdByEdid))
                {
                    gridIdMap[grid] = currentIdByEdid;
                    usedIds.Add(currentIdByEdid);
                    _logger.Information("  1x1 grid 0x{OldId:X8} -> 0x{NewId:X8} (EDID serial '{Serial}')",
                        disp.DisplayId, currentIdByEdid, disp.EdidSerial);
                }
                else if (candidateDisplayIds.Contains(disp.DisplayId) && !usedIds.Contains(disp.DisplayId))
                {
                    gridIdMap[grid] = disp.DisplayId;
                    usedIds.Add(disp.DisplayId);
                    _logger.Information("  1x1 grid 0x{Id:X8} kept (ID still connected)", disp.DisplayId);
                }
                else
                {
                    unmatchedOneByOnes.Add(grid);
                }
            }

            // Give unmatched 1x1 grids the remaining connected displays,
            // preferring displays outside the Surround set so no fallback ID
            // collides with a Surround slot (a display that got its ID from
            // its EDID serial counts as inside the Surround set)
            foreach (var grid in unmatchedOneByOnes)
            {
                // Example: 5 connected, 2 already claimed by 1x1 matches, 3 needed for Surround
                // gives 5 - 2 - 3 = 0, so no idle display is left and the grid is omitted even
                // when a candidate ID exists.
                int idleCount = candidateDisplays.Length - usedIds.Count - requiredCount;
                // A candidate must be unclaimed, must not be a saved Surround ID, and must not be
                // a current display whose EDID serial belongs to a saved Surround monitor.
                uint? fallbackId = candidateDisplays
                    .Select(d => d.DisplayId)
                    .Where(id => !usedIds.Contains(id) &&
                                 !savedSurroundIds.Contains(id) &&
                                 !serialToCurrentId.Any(kv =>
                                     kv.Value == id && savedSurroundSerials.Contains(kv.Key)))
                    .Cast<uint?>()
                    .FirstOrDefault();

                if (idleCount > 0 && fallbackId.HasValue)
                {
                    gridIdMap[grid] = fallbackId.Value;
                    usedIds.Add(fallbackId.Value);
                    _logger.Information("  1x1 grid 0x{OldId:X8} -> 0x{NewId:X8} (order-based fallback)",
                        grid.Displays[0].DisplayId, fallbackId.Value);
                }
                else
                {
                    // An idle display claimed by the Surround layout would
                    // collide with its Surround slot — omit the grid rather
                    // than send a request the driver rejects
                    _logger.Warning("  1x1 grid 0x{Id:X8} could not be matched to a connected display — omitting it",
                        grid.Displays[0].DisplayId);
                }
            }

            // Fewer free displays than Surround slots returns null, and the caller then reports
            // failure for both attempts.
            var availableDisplays = candidateDisplays.Where(d => !usedIds.Contains(d.DisplayId)).ToArray();

            if (availableDisplays.Length < requiredCount)
            {
                _logger.Warning("Not enough displays for Surround: need {Need}, have {Have} candidates",
                    requiredCount, availableDisplays.Length);
                return null;
            }

            var availableIds = new HashSet<uint>(availableDisplays.Select(d => d.DisplayId));

            var serialAvailable = surroundGrid.Displays.Any(d => d.EdidSerial != null);
            _logger.Information("Remapping {Count} Surround display IDs (EDID serials {Status}):",
                requiredCount, serialAvailable ? "available" : "not saved — using order-based fallback");

            // Build the remapped Surround display list
            var newDisplayData = new GridTopologyDisplaySerializable[requiredCount];

            for (int i = 0; i < requiredCount; i++)
            {
                var originalDisplayId = surroundGrid.Displays[i].DisplayId;
                var edid = surroundGrid.Displays[i].EdidSerial;

                uint newId;
                string method;

                // 1. EDID serial (preferred when present)
                if (edid != null && serialToCurrentId.TryGetValue(edid, out uint currentIdByEdid) &&
                    availableIds.Contains(currentIdByEdid) && !usedIds.Contains(currentIdByEdid))
                {
                    newId = currentIdByEdid;
                    method = $"EDID serial '{edid}'";
                }
                // 2. DisplayId still valid (same session or driver preserved IDs)
                else if (availableIds.Contains(originalDisplayId) && !usedIds.Contains(originalDisplayId))
                {
                    newId = originalDisplayId;
                    method = "kept (ID still valid)";
                }
                // 3. Order-based fallback (position i needs display i)
                else
                {
                    // Take the next available display in connection order.
                    newId = availableDisplays.Select(d => d.DisplayId).First(id => !usedIds.Contains(id));
                    method = "order-based fallback";
                }

                usedIds.Add(newId);

                newDisplayData[i] = new GridTopologyDisplaySerializable
                {
                    DisplayId = newId,
                    OverlapX = surroundGrid.Displays[i].OverlapX,
                    OverlapY = surroundGrid.Displays[i].OverlapY,
                    Rotation = surroundGrid.Displays[i].Rotation,
                    CloneGroup = surroundGrid.Displays[i].CloneGroup,
                    EdidSerial = edid
                };

                _logger.Information("  Position {Pos}: 0x{OldId:X8} -> 0x{NewId:X8} ({Method})",
                    i, originalDisplayId, newId, method);
            }

            // Build the complete new grid array (Surround + surviving 1x1 grids)
            var remappedGrids = new List<NvMosaicGridTopoV2>();
            var usedFinalIds = new HashSet<uint>();
            foreach (var grid in savedGridData)
            {
                GridTopologyDisplaySerializable[] newDisplays;
                if (ReferenceEquals(grid, surroundGrid))
                {
                    newDisplays = newDisplayData;
                }
                else if (gridIdMap.TryGetValue(grid, out uint newId))
                {
                    var orig = grid.Displays[0];
                    newDisplays = new[] { new GridTopologyDisplaySerializable
                    {
                        DisplayId = newId,
                        OverlapX = orig.OverlapX,
                        OverlapY = orig.OverlapY,
                        Rotation = orig.Rotation,
                        CloneGroup = orig.CloneGroup,
                        EdidSerial = orig.EdidSerial
                    } };
                }
                else
                {
                    // A saved 1x1 grid with no match is dropped from the request, so the rebuilt
                    // array can hold fewer grids than were saved.
                    continue; // unmatched 1x1 grid — omit rather than reuse an ID
                }

                foreach (var disp in newDisplays)
                {
                    // Each display ID may appear only once across all grids in one request; a
                    // duplicate aborts the whole remap rather than sending a request the driver
                    // would reject.
                    if (!usedFinalIds.Add(disp.DisplayId))
                    {
                        _logger.Warning("Display ID remapping produced duplicate ID 0x{Id:X8} — aborting remap",
                            disp.DisplayId);
                        return null;
                    }
                }

                remappedGrids.Add(new GridTopologySerializable
                {
                    Rows = grid.Rows,
                    Columns = grid.Columns,
                    Displays = newDisplays,
                    ResolutionWidth = grid.ResolutionWidth,
                    ResolutionHeight = grid.ResolutionHeight,
                    ColorDepth = grid.ColorDepth,
                    Frequency = grid.Frequency,
                    AcceleratePrimaryDisplay = grid.AcceleratePrimaryDisplay,
                    ApplyWithBezelCorrectedResolution = grid.ApplyWithBezelCorrectedResolution,
                    ImmersiveGaming = grid.ImmersiveGaming,
                    BaseMosaicPanoramic = grid.BaseMosaicPanoramic,
                    DriverReloadAllowed = grid.DriverReloadAllowed,
                    PixelShift = grid.PixelShift
                }.ToNative());
            }

            _logger.Information("Display ID remapping complete: {Count} grids rebuilt", remappedGrids.Count);

            return remappedGrids.ToArray();
        }
        catch (Exception ex) when (ex is not DisplayGateBusyException)
        {
            _logger.Warning(ex, "Display ID remapping failed");
            return null;
        }
    }

    /// <summary>
    /// Disables Mosaic using SetDisplayGrids with (1x1, 1 display) grids per
    /// currently-active display, then verifies at the driver level that
    /// Surround is really gone.
    /// </summary>
    private DisplayOperationResult DisableMosaic()
    {
        _logger.Information("Disabling current Mosaic topology");

        try
        {
            var grids = NvApiNative.MosaicEnumDisplayGrids();

            // Checking first avoids a mode-set, and the screen blackout that comes with it, when
            // Surround is already off.
            if (!grids.Any(g => g.Columns > 1 || g.Rows > 1))
            {
                _logger.Information("Mosaic is already disabled, nothing to do");
                return new DisplayOperationResult { Success = true, StateChanged = false };
            }

            var individualGrids = BuildIndividualGrids(grids);

            _logger.Information("Disabling Mosaic via SetDisplayGrids with {Count} individual 1x1 grids",
                individualGrids.Length);

            // Use SetDisplayGrids (NOT ResolveDisplayTopology). ResolveDisplayTopology
            // returns success but doesn't actually disable Surround at the driver level.
            // SetDisplayGrids with individual grids drives the actual mode-set transition
            // that DOES disable Surround.
            //
            // Timeout 30s: the mode-set involved in disabling Surround legitimately takes
            // several seconds on Windows and the call may still be backing up in the
            // driver's queue after a timeout, so we abort only after 30s rather than
            // stranding subsequent NVAPI calls behind a hung task thread.
            if (DisplayCallGate.RunNative(
                    () => NvApiNative.MosaicSetDisplayGrids(individualGrids, NvMosaicSetDisplayTopoFlag.AllowInvalid),
                    TimeSpan.FromSeconds(30),
                    "SetDisplayGrids (disable)",
                    out var abandoned))
            {
                _logger.Information("Mosaic disabled successfully via SetDisplayGrids (individual grids)");

                // Verify the disable actually worked — SetDisplayGrids can return
                // success while leaving Surround active at the hardware level.
                System.Threading.Thread.Sleep(500); // give driver a moment to settle
                try
                {
                    var verifyGrids = NvApiNative.MosaicEnumDisplayGrids();
                    if (verifyGrids.Any(g => g.Columns > 1 || g.Rows > 1))
                    {
                        _logger.Warning("SetDisplayGrids returned success but Mosaic is STILL ACTIVE — triggering fallback chain");
                        return new DisplayOperationResult
                        {
                            Success = false,
                            ErrorMessage = "SetDisplayGrids completed but Mosaic still active at hardware level"
                        };
                    }
                    _logger.Information("Verification passed: Mosaic is now actually disabled at hardware level");
                }
                catch (Exception verifyEx)
                {
                    // Verification failure is non-fatal — assume success
                    _logger.Warning(verifyEx, "Post-disable verification query failed (non-fatal, assuming success)");
                }

                return new DisplayOperationResult { Success = true };
            }
            else
            {
                _logger.Warning("SetDisplayGrids (disable) timed out after 30 seconds");
                return new DisplayOperationResult
                {
                    Success = false,
                    ErrorMessage = "NVAPI_TIMEOUT: SetDisplayGrids (disable) timed out",
                    AbandonedTask = abandoned
                };
            }
        }
        catch (Exception ex) when (ex is not DisplayGateBusyException)
        {
            _logger.Warning(ex, "DisableMosaic failed");
            return new DisplayOperationResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Builds the target grids for disabling Surround, based on the topologies the
    /// driver currently reports. Multi-monitor grids are decomposed into 1x1 grids
    /// re-using their real display IDs; existing 1x1 grids are returned unchanged.
    /// </summary>
    internal static NvMosaicGridTopoV2[] BuildIndividualGrids(NvMosaicGridTopoV2[] currentGrids)
    {
        var individualGrids = new List<NvMosaicGridTopoV2>();

        foreach (var grid in currentGrids)
        {
            int displayCount = (int)grid.DisplayCount;
            // Grids with no displays are dropped entirely instead of being sent back to the
            // driver.
            if (displayCount <= 0)
                continue;

            // Single 1x1 timing grid - keep it (re-apply to ensure state is
            // properly settled after the Surround -> non-Surround transition)
            if (grid.Columns == 1 && grid.Rows == 1)
            {
                individualGrids.Add(grid);
                continue;
            }

            // Multi-monitor grid - create individual 1x1 grid for each display,
            // re-using the actual display ID (do not synthesize IDs)
            for (int d = 0; d < displayCount; d++)
            {
                var display = grid.Displays[d];
                // Display ID 0 is skipped so no empty slot becomes its own 1x1 grid.
                if (display.DisplayId == 0)
                    continue;

                var individualGrid = NvMosaicGridTopoV2.Create();
                individualGrid.Rows = 1;
                individualGrid.Columns = 1;
                individualGrid.DisplayCount = 1;
                individualGrid.Displays[0] = NvMosaicGridTopoDisplayV2.Create(display.DisplayId, 0, 0, NvRotation.Degree0, 0);
                // Each split-off display keeps the Surround grid's display settings.
                individualGrid.DisplaySettings = grid.DisplaySettings;

                individualGrids.Add(individualGrid);
            }
        }

        return individualGrids.ToArray();
    }
}
