namespace SimSwitch.Core.Models;

/// <summary>A connected USB device instance.</summary>
public class UsbDeviceInfo
{
    /// <summary>"VID_XXXX&amp;PID_XXXX".</summary>
    public string VidPid { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    /// <summary>
    /// Tells apart connected devices that share one VidPid.
    /// </summary>
    public string InstanceId { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
}
