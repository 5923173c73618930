namespace SimSwitch.Core.Models;

/// <summary>A game whose process, once running, switches to the profile.</summary>
public class GameTriggerConfig
{
    /// <summary>Process name without ".exe".</summary>
    public string ProcessName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
