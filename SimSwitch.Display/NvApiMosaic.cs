using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SimSwitch.Display.NvApi;

namespace SimSwitch.Display;

/// <summary>
/// Serializable grid topology. A profile may define several independent Surround grids;
/// all of them are captured and all of them are applied.
/// </summary>
public class GridTopologySerializable
{
    public int Rows { get; set; }
    public int Columns { get; set; }
    public int ResolutionWidth { get; set; }
    public int ResolutionHeight { get; set; }
    public int ColorDepth { get; set; }
    public int Frequency { get; set; }
    public bool AcceleratePrimaryDisplay { get; set; }
    public bool ApplyWithBezelCorrectedResolution { get; set; }
    public bool ImmersiveGaming { get; set; }
    public bool BaseMosaicPanoramic { get; set; }
    public bool DriverReloadAllowed { get; set; }
    public bool PixelShift { get; set; }

    public GridTopologyDisplaySerializable[] Displays { get; set; } = [];

    /// <summary>True for an actual multi-monitor NVIDIA Surround/mosaic grid.</summary>
    public bool IsSurround => Rows > 1 || Columns > 1;

    /// <summary>Verifies the grid is structurally sound enough to hand to the driver.</summary>
    public bool TryValidate(out string? error)
    {
        if (Displays is null)
        {
            error = "grid has no display list";
        }
        else if (Displays.Length is < 1 or > NvMosaicGridTopoV2.MaxDisplays)
        {
            // 64 is the same cap FromNative applies to DisplayCount.
            error = $"grid has {Displays.Length} displays (must be 1-{NvMosaicGridTopoV2.MaxDisplays})";
        }
        else if (Rows < 1 || Columns < 1 || Rows * Columns != Displays.Length)
        {
            error = $"grid is {Columns}x{Rows} but lists {Displays.Length} displays";
        }
        else if (Displays.Any(d => d is null || d.DisplayId == 0))
        {
            error = "grid contains a display with no display ID";
        }
        else
        {
            error = null;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses and validates the saved topology JSON (an array of grids). Unlike
    /// <c>JsonSerializer.Deserialize&lt;GridTopologySerializable[]&gt;</c>, this returns a
    /// reason instead of a null array, so an apply failure is attributable to the data
    /// rather than looking like a driver rejection.
    /// </summary>
    public static bool TryDeserialize(string? json, out GridTopologySerializable[] grids, out string? error)
    {
        grids = [];
        if (string.IsNullOrEmpty(json))
        {
            error = "Profile has no saved NVIDIA grid topology data. Re-capture the display layout.";
            return false;
        }

        GridTopologySerializable[]? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<GridTopologySerializable[]>(json);
        }
        catch (JsonException exception)
        {
            error = $"Saved NVIDIA grid topology data is corrupt ({exception.Message}). Re-capture the display layout.";
            return false;
        }

        if (parsed is null || parsed.Length == 0)
        {
            error = "Saved NVIDIA grid topology data is empty. Re-capture the display layout.";
            return false;
        }

        for (var index = 0; index < parsed.Length; index++)
        {
            // Preset so a null entry, which never reaches TryValidate, still reports a reason.
            string? gridError = "missing";
            if (parsed[index] is null || !parsed[index].TryValidate(out gridError))
            {
                error = $"Saved NVIDIA grid {index + 1} is invalid: {gridError}. Re-capture the display layout.";
                return false;
            }
        }

        // grids stays empty on every failure path; it is assigned only once all grids pass
        // validation.
        grids = parsed;
        error = null;
        return true;
    }

    public static GridTopologySerializable FromNative(NvMosaicGridTopoV2 grid)
    {
        var serializable = new GridTopologySerializable
        {
            Rows = (int)grid.Rows,
            Columns = (int)grid.Columns,
            ResolutionWidth = (int)grid.DisplaySettings.Width,
            ResolutionHeight = (int)grid.DisplaySettings.Height,
            ColorDepth = (int)grid.DisplaySettings.BitsPerPixel,
            Frequency = (int)grid.DisplaySettings.Frequency,
            AcceleratePrimaryDisplay = grid.AcceleratePrimaryDisplay,
            ApplyWithBezelCorrectedResolution = grid.ApplyWithBezelCorrectedResolution,
            ImmersiveGaming = grid.ImmersiveGaming,
            BaseMosaicPanoramic = grid.BaseMosaicPanoramic,
            DriverReloadAllowed = grid.DriverReloadAllowed,
            PixelShift = grid.PixelShift
        };

        // Clamped to 64 so a larger driver count cannot index past the displays array or produce
        // an oversized list.
        var count = (int)Math.Min(grid.DisplayCount, (uint)NvMosaicGridTopoV2.MaxDisplays);
        serializable.Displays = new GridTopologyDisplaySerializable[count];
        for (var i = 0; i < count; i++)
        {
            serializable.Displays[i] = GridTopologyDisplaySerializable.FromNative(grid.Displays[i]);
        }

        return serializable;
    }

    /// <summary>
    /// Converts back to the native structure. Rejects structurally-invalid data up front so
    /// a corrupt profile fails with a clear reason instead of handing the driver nonsense.
    /// </summary>
    public NvMosaicGridTopoV2 ToNative()
    {
        // Validation runs first, so the uint casts below never see negative row, column or display
        // counts, and at most 64 displays are copied.
        if (!TryValidate(out var error))
        {
            throw new System.IO.InvalidDataException($"Invalid NVIDIA grid topology: {error}");
        }

        // Taken from Create rather than default, presumably for its versioned initial state; the
        // fields below are then overwritten.
        var grid = NvMosaicGridTopoV2.Create();
        grid.Rows = (uint)Rows;
        grid.Columns = (uint)Columns;
        grid.DisplayCount = (uint)Displays.Length;
        grid.AcceleratePrimaryDisplay = AcceleratePrimaryDisplay;
        grid.ApplyWithBezelCorrectedResolution = ApplyWithBezelCorrectedResolution;
        grid.ImmersiveGaming = ImmersiveGaming;
        grid.BaseMosaicPanoramic = BaseMosaicPanoramic;
        grid.DriverReloadAllowed = DriverReloadAllowed;
        grid.PixelShift = PixelShift;
        grid.DisplaySettings.Width = (uint)ResolutionWidth;
        grid.DisplaySettings.Height = (uint)ResolutionHeight;
        grid.DisplaySettings.BitsPerPixel = (uint)ColorDepth;
        grid.DisplaySettings.Frequency = (uint)Frequency;

        for (var i = 0; i < Displays.Length; i++)
        {
            // Displays are written in saved order, so cell position follows array index.
            grid.Displays[i] = Displays[i].ToNative();
        }

        return grid;
    }
}

public class GridTopologyDisplaySerializable
{
    public uint DisplayId { get; set; }
    public int OverlapX { get; set; }
    public int OverlapY { get; set; }
    /// <summary>
    /// Stored as the enum name text; ToNative parses it back.
    /// </summary>
    public string Rotation { get; set; } = "Degree0";
    public uint CloneGroup { get; set; }

    /// <summary>
    /// EDID serial number of the physical monitor occupying this grid cell. Null when it
    /// could not be read.
    /// </summary>
    public string? EdidSerial { get; set; }

    public static GridTopologyDisplaySerializable FromNative(NvMosaicGridTopoDisplayV2 display) => new()
    {
        DisplayId = display.DisplayId,
        OverlapX = display.OverlapX,
        OverlapY = display.OverlapY,
        Rotation = display.Rotation.ToString(),
        CloneGroup = display.CloneGroup
    };

    public NvMosaicGridTopoDisplayV2 ToNative()
    {
        // An unknown or corrupt rotation string falls back to Degree0 instead of failing the whole
        // apply.
        var rotation = Enum.TryParse<NvRotation>(Rotation, out var parsed)
            ? parsed
            : NvRotation.Degree0;

        return NvMosaicGridTopoDisplayV2.Create(DisplayId, OverlapX, OverlapY, rotation, CloneGroup);
    }
}

/// <summary>
/// Track async tasks that were abandoned due to timeout so we can wait for
/// them during shutdown and avoid NvAPI reentrancy / COM teardown crashes.
/// </summary>
public static class NvApiTaskRegistry
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext(typeof(NvApiTaskRegistry));
    private static readonly List<System.Threading.Tasks.Task> _tasks = new();
    private static readonly object _lock = new();

    /// <summary>
    /// Register an abandoned task.
    /// </summary>
    public static void Track(System.Threading.Tasks.Task task)
    {
        lock (_lock)
        {
            // Finished tasks are pruned on every access so the list only holds tasks still
            // running.
            _tasks.RemoveAll(t => t.IsCompleted);
            // Guards against registering the same task twice.
            if (!_tasks.Contains(task))
            {
                _tasks.Add(task);
            }
            Logger.Information("Tracked abandoned NvAPI task (total active: {Count})", _tasks.Count);
        }
    }

    /// <summary>True while any tracked abandoned NvAPI task is still running.</summary>
    public static bool HasActiveTasks
    {
        get
        {
            lock (_lock)
            {
                // Pruning happens inside the lock, so this getter also mutates the list.
                _tasks.RemoveAll(t => t.IsCompleted);
                return _tasks.Count > 0;
            }
        }
    }

    /// <summary>
    /// Wait for all tracked tasks to complete, with a timeout.
    /// </summary>
    public static bool WaitForAllTasks(TimeSpan timeout)
    {
        System.Threading.Tasks.Task[] tasksToWait;
        lock (_lock)
        {
            _tasks.RemoveAll(t => t.IsCompleted);
            if (_tasks.Count == 0)
            {
                return true;
            }
            // Copied under the lock so waiting happens outside it and Track is not blocked.
            tasksToWait = _tasks.ToArray();
        }

        Logger.Information("Waiting for {Count} abandoned NvAPI task(s) to finish (timeout: {Timeout}s)...",
            tasksToWait.Length, (int)timeout.TotalSeconds);

        try
        {
            var allDone = System.Threading.Tasks.Task.WhenAll(tasksToWait)
                .ContinueWith(_ => { })
                .Wait(timeout);

            if (allDone)
            {
                Logger.Information("All abandoned NvAPI tasks have completed.");
                // Prune again since tasks may have been added while waiting; newly tracked running
                // ones stay.
                lock (_lock) { _tasks.RemoveAll(t => t.IsCompleted); }
                return true;
            }

            Logger.Warning("Abandoned NvAPI tasks still running after {Timeout}s!", (int)timeout.TotalSeconds);
            // False means native calls may still be inside the driver; the caller decides how to
            // proceed with shutdown.
            return false;
        }
        catch (System.Exception ex)
        {
            Logger.Warning(ex, "Error waiting for abandoned NvAPI tasks");
            return false;
        }
    }
}

/// <summary>
/// Saved NVIDIA Mosaic/Surround state.
/// </summary>
public class NvidiaMosaicState
{
    public bool IsMosaicEnabled { get; set; }
    public int Rows { get; set; }
    public int Columns { get; set; }
    /// <summary>
    /// Holds the JSON array of grids read by GridTopologySerializable.TryDeserialize.
    /// </summary>
    public string? SerializedData { get; set; }
    public string? TopologyDescription { get; set; }
}
