namespace SimSwitch.Core.Models;

/// <summary>
/// A rule that sizes and places the window of a process. A class, not a record: identical rules
/// stay separate entries.
/// </summary>
public class WindowResizeConfig
{
    /// <summary>Process name without ".exe".</summary>
    public string ProcessName { get; set; } = string.Empty;
    /// <summary>Shown name; also the window title looked for when the process name is not found.</summary>
    public string DisplayName { get; set; } = string.Empty;
    public string? ExecutablePath { get; set; }
    /// <summary>The process that was found to own the window, learned from its title.</summary>
    public string? ResolvedProcessName { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool RemoveBorders { get; set; }
    /// <summary>Name of a <see cref="WindowResizePreset"/>; "Custom" for a size of its own.</summary>
    public string PresetName { get; set; } = "Custom";
    public int StartupDelaySeconds { get; set; }
    public bool EnableReapply { get; set; }
    public int ReapplyIntervalMs { get; set; } = 1000;
}
