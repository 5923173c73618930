// Stand-in for the WindowsDisplayAPI NuGet package (not served here): display-configuration paths read from
// the simulated display set in Display.cs. Only the members the project calls exist.
using System.Drawing;

namespace WindowsDisplayAPI.DisplayConfig;

/// <summary>An active source-to-target path, captured at the moment it was listed.</summary>
public sealed class PathInfo
{
    private PathInfo(PathDisplaySource source, Point position, Size resolution, PathTargetInfo[] targets)
    {
        DisplaySource = source;
        Position = position;
        Resolution = resolution;
        TargetsInfo = targets;
    }

    /// <summary>Top-left of the source on the desktop.</summary>
    public Point Position { get; }

    /// <summary>Source size in pixels.</summary>
    public Size Resolution { get; }

    /// <summary>Pixel format of the source; the simulation always uses 32 bits per pixel.</summary>
    public DisplayConfigPixelFormat PixelFormat => DisplayConfigPixelFormat.PixelFormat32Bpp;

    /// <summary>The source (GDI device) of this path.</summary>
    public PathDisplaySource DisplaySource { get; }

    /// <summary>The targets this source drives (more than one only in clone mode).</summary>
    public PathTargetInfo[] TargetsInfo { get; }

    /// <summary>Lists one path per active display in the simulated set.</summary>
    public static PathInfo[] GetActivePaths()
    {
        lock (DisplayStore.Sync)
        {
            return DisplayStore.Devices
                .Where(d => d.Active)
                .Select(d => new PathInfo(
                    new PathDisplaySource(d.SourceId, d.DisplayName),
                    new Point(d.X, d.Y),
                    new Size(d.Width, d.Height),
                    [new PathTargetInfo(new PathDisplayTarget(d.DevicePath, d.FriendlyName), d.FrequencyMillihertz)]))
                .ToArray();
        }
    }
}

/// <summary>The source end of a path.</summary>
public sealed class PathDisplaySource
{
    internal PathDisplaySource(uint sourceId, string displayName)
    {
        SourceId = sourceId;
        DisplayName = displayName;
    }

    /// <summary>Source identifier, stable for a display across enable and disable.</summary>
    public uint SourceId { get; }

    /// <summary>The GDI device name, e.g. \\.\DISPLAY1.</summary>
    public string DisplayName { get; }
}

/// <summary>How a path drives one target.</summary>
public sealed class PathTargetInfo
{
    internal PathTargetInfo(PathDisplayTarget target, ulong frequencyInMillihertz)
    {
        DisplayTarget = target;
        FrequencyInMillihertz = frequencyInMillihertz;
    }

    /// <summary>The monitor this path drives.</summary>
    public PathDisplayTarget DisplayTarget { get; }

    /// <summary>Refresh rate in millihertz.</summary>
    public ulong FrequencyInMillihertz { get; }

    /// <summary>Rotation of the target; the simulation never rotates.</summary>
    public DisplayConfigRotation Rotation => DisplayConfigRotation.Identity;

    /// <summary>Scaling of the target; the simulation never scales.</summary>
    public DisplayConfigScaling Scaling => DisplayConfigScaling.Identity;

    /// <summary>Scan-line ordering; the simulation is always progressive.</summary>
    public DisplayConfigScanLineOrdering ScanLineOrdering => DisplayConfigScanLineOrdering.Progressive;
}

/// <summary>A monitor at the target end of a path.</summary>
public sealed class PathDisplayTarget
{
    internal PathDisplayTarget(string devicePath, string friendlyName)
    {
        DevicePath = devicePath;
        FriendlyName = friendlyName;
    }

    /// <summary>Device interface path of the monitor.</summary>
    public string DevicePath { get; }

    /// <summary>Monitor name shown to users.</summary>
    public string FriendlyName { get; }
}

/// <summary>Pixel format of a source; the simulated displays all use 32 bits per pixel.</summary>
public enum DisplayConfigPixelFormat
{
    /// <summary>32 bits per pixel.</summary>
    PixelFormat32Bpp = 4,
}

/// <summary>Clockwise rotation of a target; the simulated displays are not rotated.</summary>
public enum DisplayConfigRotation
{
    /// <summary>No rotation.</summary>
    Identity = 1,
}

/// <summary>How a source image is fitted to a target; the simulated displays are unscaled.</summary>
public enum DisplayConfigScaling
{
    /// <summary>Shown unscaled.</summary>
    Identity = 1,
}

/// <summary>Scan-line ordering of a target; the simulated displays are progressive.</summary>
public enum DisplayConfigScanLineOrdering
{
    /// <summary>Progressive scan.</summary>
    Progressive = 1,
}
