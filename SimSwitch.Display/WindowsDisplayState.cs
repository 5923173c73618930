using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimSwitch.Display;

/// <summary>
/// Captured native Windows display configuration, as used with
/// QueryDisplayConfig + SetDisplayConfig with SDC_USE_SUPPLIED_DISPLAY_CONFIG.
/// Holds resolution, refresh rate, position and primary monitor.
/// </summary>
public class WindowsDisplayState
{
  public System.Collections.Generic.List<WindowsMonitorInfo> Monitors { get; set; } = new();
  /// <summary>
  /// Path data is kept as a string so a capture can be stored and reloaded as JSON alongside the
  /// monitor list.
  /// </summary>
  public string? SerializedPathData { get; set; }
  /// <summary>
  /// Stored separately from each monitor's IsPrimary flag.
  /// </summary>
  public string? PrimaryDevicePath { get; set; }
}

public class WindowsMonitorInfo
{
  public string? DevicePath { get; set; }
  public string? FriendlyName { get; set; }
  public int Width { get; set; }
  public int Height { get; set; }
  public int RefreshRate { get; set; }
  public int PositionX { get; set; }
  public int PositionY { get; set; }
  public bool IsPrimary { get; set; }
}

/// <summary>
/// Serializable representation of a DISPLAYCONFIG_PATH_INFO entry.
/// Uses a wrapper object so we can JSON-serialize path data.
/// LUIDs are excluded — they are volatile and invalidated by Mosaic recreation.
/// </summary>
public class PathInfoSerializable
{
  /// <summary>
  /// Name of the display source, taken from the path; the adapter LUID is excluded, so restoring a
  /// path depends on names and source ids.
  /// </summary>
  public string SourceDisplayName { get; set; } = string.Empty;
  public PathTargetSerializable[] Targets { get; set; } = Array.Empty<PathTargetSerializable>();
  public int PositionX { get; set; }
  public int PositionY { get; set; }
  public int ResolutionWidth { get; set; }
  public int ResolutionHeight { get; set; }
  public string PixelFormat { get; set; } = string.Empty;
  /// <summary>
  /// The source id is kept because, unlike the LUID, it is part of how the restored path is
  /// matched.
  /// </summary>
  public uint SourceId { get; set; }
}

/// <summary>
/// Serializable representation of a DISPLAYCONFIG_PATH_TARGET_INFO entry.
/// Excludes LUIDs (adapterId, id) since they are volatile and invalidated by Mosaic changes.
/// </summary>
public class PathTargetSerializable
{
  /// <summary>
  /// Prefix of the device path, kept for matching when the full path is missing or differs;
  /// FullDevicePath is optional.
  /// </summary>
  public string DevicePathPrefix { get; set; } = string.Empty;
  public string FriendlyName { get; set; } = string.Empty;
  /// <summary>
  /// Enum values are stored by name as strings; the defaults match a display with no rotation or
  /// scaling.
  /// </summary>
  public string Rotation { get; set; } = "Identity";
  public string Scaling { get; set; } = "Identity";
  /// <summary>
  /// Refresh rate in millihertz, so 60 Hz is stored as 60000.
  /// </summary>
  public ulong FrequencyInMillihertz { get; set; }
  public string ScanLineOrdering { get; set; } = "Progressive";
  public string? FullDevicePath { get; set; }
}
