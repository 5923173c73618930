namespace SimSwitch.Core.Models;

/// <summary>A USB device named in a profile by its VID/PID.</summary>
public class UsbDeviceConfig
{
    public string VidPid { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
}
