/*
 * Carries one playback device's id, full and short names, and whether it is the default.
 */
namespace SimSwitch.Core.Models;

/// <summary>A playback device.</summary>
public class AudioDeviceInfo
{
    public string Id { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
