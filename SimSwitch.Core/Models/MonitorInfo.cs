namespace SimSwitch.Core.Models;

/// <summary>One monitor of a captured display layout.</summary>
public class MonitorInfo
{
    /// <summary>
    /// DevicePath and FriendlyName may be null; the layout description shows "Unknown" for a
    /// missing name.
    /// </summary>
    public string? DevicePath { get; set; }
    public string? FriendlyName { get; set; }
    public int ResolutionWidth { get; set; }
    public int ResolutionHeight { get; set; }
    public int RefreshRate { get; set; }
    public int PositionX { get; set; }
    public int PositionY { get; set; }
    public bool IsPrimary { get; set; }
}
