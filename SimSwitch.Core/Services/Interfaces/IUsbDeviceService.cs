using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Lists, enables and disables USB devices.</summary>
public interface IUsbDeviceService
{
    List<UsbDeviceInfo> GetUsbDevices();
    (bool Success, string? Error) DisableDevice(string instanceId);
    (bool Success, string? Error) EnableDevice(string instanceId);
    /// <summary>
    /// One VID/PID can match several device instances, so a list is returned.
    /// </summary>
    List<string> FindInstanceIdsByVidPid(string vidPid);
    bool IsDeviceEnabled(string instanceId);
}
