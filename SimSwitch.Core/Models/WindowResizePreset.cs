namespace SimSwitch.Core.Models;

/// <summary>A named window size spanning one or more monitors of the same size.</summary>
public class WindowResizePreset
{
    public string Name { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>Monitors side by side the size covers; 0 for "Custom".</summary>
    public int MonitorCount { get; init; }

    /// <summary>The presets offered, with "Custom" last.</summary>
    public static IReadOnlyList<WindowResizePreset> All { get; } =
    [
        new() { Name = "Triple 1080p (5760x1080)", Width = 5760, Height = 1080, MonitorCount = 3 },
        new() { Name = "Triple 1440p (7680x1440)", Width = 7680, Height = 1440, MonitorCount = 3 },
        new() { Name = "Dual 1080p (3840x1080)", Width = 3840, Height = 1080, MonitorCount = 2 },
        new() { Name = "Dual 1440p (5120x1440)", Width = 5120, Height = 1440, MonitorCount = 2 },
        new() { Name = "Single 1080p (1920x1080)", Width = 1920, Height = 1080, MonitorCount = 1 },
        new() { Name = "Single 1440p (2560x1440)", Width = 2560, Height = 1440, MonitorCount = 1 },
        new() { Name = "Single 4K (3840x2160)", Width = 3840, Height = 2160, MonitorCount = 1 },
        new() { Name = "Custom", MonitorCount = 0 },
    ];

    public override string ToString() => Name;
}
