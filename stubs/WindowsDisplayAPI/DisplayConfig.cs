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

/// <summary>Pixel format of a source.</summary>
public enum DisplayConfigPixelFormat
{
    /// <summary>Not set.</summary>
    NotSpecified = 0,
    /// <summary>8 bits per pixel.</summary>
    PixelFormat8Bpp = 1,
    /// <summary>16 bits per pixel.</summary>
    PixelFormat16Bpp = 2,
    /// <summary>24 bits per pixel.</summary>
    PixelFormat24Bpp = 3,
    /// <summary>32 bits per pixel.</summary>
    PixelFormat32Bpp = 4,
    /// <summary>A format GDI cannot use.</summary>
    NonGdi = 5,
}

/// <summary>Clockwise rotation of a target.</summary>
public enum DisplayConfigRotation
{
    /// <summary>Not set.</summary>
    NotSpecified = 0,
    /// <summary>No rotation.</summary>
    Identity = 1,
    /// <summary>90 degrees.</summary>
    Rotate90 = 2,
    /// <summary>180 degrees.</summary>
    Rotate180 = 3,
    /// <summary>270 degrees.</summary>
    Rotate270 = 4,
}

/// <summary>How a source image is fitted to a target.</summary>
public enum DisplayConfigScaling
{
    /// <summary>Not set.</summary>
    NotSpecified = 0,
    /// <summary>Shown unscaled.</summary>
    Identity = 1,
    /// <summary>Centred without scaling.</summary>
    Centered = 2,
    /// <summary>Stretched to fill.</summary>
    Stretched = 3,
    /// <summary>Scaled up keeping the aspect ratio.</summary>
    AspectRatioCenteredMax = 4,
    /// <summary>A custom scaling.</summary>
    Custom = 5,
    /// <summary>The target's preferred scaling.</summary>
    Preferred = 128,
}

/// <summary>Scan-line ordering of a target.</summary>
public enum DisplayConfigScanLineOrdering
{
    /// <summary>Not set.</summary>
    NotSpecified = 0,
    /// <summary>Progressive scan.</summary>
    Progressive = 1,
    /// <summary>Interlaced, upper field first.</summary>
    InterlacedWithUpperFieldFirst = 2,
    /// <summary>Interlaced, lower field first.</summary>
    InterlacedWithLowerFieldFirst = 3,
}
