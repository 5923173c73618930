namespace SimSwitch.Core.Models;

/// <summary>An app a profile closes.</summary>
public class ProcessKillConfig
{
    /// <summary>Process name without ".exe".</summary>
    public string ProcessName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
