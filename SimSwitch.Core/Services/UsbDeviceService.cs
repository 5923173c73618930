using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.Core.Services;

/// <summary>
/// USB device management using CfgMgr32 device control APIs.
/// Uses CM_Disable_DevNode / CM_Enable_DevNode for device state changes.
/// Device enumeration via SetupAPI SetupDi* functions (read-only).
/// </summary>
public class UsbDeviceService : IUsbDeviceService
{
    private readonly ILogger _logger = Log.ForContext<UsbDeviceService>();

    // Regex to extract VID_xxxx and PID_xxxx from a device instance ID.
    // Device instance IDs look like: USB\VID_07B5&PID_0316\<serial>
    private static readonly Regex VidPidRegex = new(
        @"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // --- CfgMgr32 constants (cfgmgr32.h) ---
    private const uint CR_SUCCESS = 0x00000000;
    private const uint CR_NO_SUCH_DEVNODE = 0x0000000D;
    private const uint CM_LOCATE_DEVNODE_NORMAL = 0x00000000;
    private const uint CM_LOCATE_DEVNODE_PHANTOM = 0x00000001;
    private const uint CM_DISABLE_UI_NOT_OK = 0x00000004; // Don't show warning dialog

    // Device status flags
    private const uint DN_HAS_PROBLEM = 0x00000400;
    private const uint CM_PROB_DISABLED = 0x00000016; // Problem code 22

    // --- SetupDi constants (setupapi.h) ---
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);
    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint DIGCF_ALLCLASSES = 0x00000004;

    // Device property keys (for reading friendly name / description)
    private static DEVPROPKEY DEVPKEY_BusReportedDeviceDesc = new()
    {
        fmtid = new Guid(0x540B947E, 0x8B40, 0x45BC, 0xA8, 0xA2, 0x6A, 0x0B, 0x89, 0x4C, 0xBD, 0xA2),
        pid = 4
    };

    private static DEVPROPKEY DEVPKEY_FriendlyName = new()
    {
        fmtid = new Guid(0xA45C254E, 0xDF1C, 0x4EFD, 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0),
        pid = 14
    };

    private static DEVPROPKEY DEVPKEY_DeviceDesc = new()
    {
        fmtid = new Guid(0xA45C254E, 0xDF1C, 0x4EFD, 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0),
        pid = 2
    };

    // --- P/Invoke: CfgMgr32 (cfgmgr32.dll) ---

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(
        out uint pdnDevInst,
        string pDeviceID,
        uint ulFlags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Disable_DevNode(uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Enable_DevNode(uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(
        out uint pulStatus,
        out uint pulProblemNumber,
        uint dnDevInst,
        uint ulFlags);

    // --- P/Invoke: SetupAPI (setupapi.dll) ---

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(
        IntPtr classGuid,
        string? enumerator,
        IntPtr hwndParent,
        uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr deviceInfoSet,
        uint memberIndex,
        ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(
        IntPtr deviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        char[] deviceInstanceId,
        uint deviceInstanceIdSize,
        out uint requiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDevicePropertyW(
        IntPtr deviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        ref DEVPROPKEY propertyKey,
        out uint propertyType,
        byte[]? propertyBuffer,
        uint propertyBufferSize,
        out uint requiredSize,
        uint flags);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    // --- Structures ---

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DEVPROPKEY
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>
    /// Enumerates all present USB devices on the system using SetupAPI.
    /// Filters out hubs, root controllers, and Bluetooth adapters to show
    /// only user-controllable USB peripherals. Duplicate VID/PID entries
    /// (parent devices with &MI_xx interface children) are removed.
    /// </summary>
    public List<UsbDeviceInfo> GetUsbDevices()
    {
        var devices = new List<UsbDeviceInfo>();

        try
        {
            IntPtr deviceInfoSet = SetupDiGetClassDevsW(
                IntPtr.Zero, // No class GUID filter
                "USB",
                IntPtr.Zero,
                DIGCF_PRESENT | DIGCF_ALLCLASSES);

            if (deviceInfoSet == INVALID_HANDLE_VALUE)
            {
                _logger.Error("SetupDiGetClassDevsW failed: {Error}", Marshal.GetLastWin32Error());
                return devices;
            }

            try
            {
                var devInfoData = new SP_DEVINFO_DATA();
                devInfoData.cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>();

                uint index = 0;
                while (SetupDiEnumDeviceInfo(deviceInfoSet, index++, ref devInfoData))
                {
                    var instanceId = GetDeviceInstanceId(deviceInfoSet, ref devInfoData);
                    if (string.IsNullOrEmpty(instanceId)) continue;

                    // Only USB parent device nodes (not interface children)
                    if (!IsParentUsbDevice(instanceId)) continue;

                    // Extract VID_xxxx&PID_xxxx for matching
                    var match = VidPidRegex.Match(instanceId);
                    if (!match.Success) continue;

                    var vidPid = "VID_" + match.Groups[1].Value.ToUpperInvariant() +
                                 "&PID_" + match.Groups[2].Value.ToUpperInvariant();

                    // Skip duplicates (composite device: same VID/PID shows up for both
                    // the parent BusReportedDeviceDesc and interface children names)
                    if (devices.Any(d => d.VidPid == vidPid)) continue;

                    // Get friendly name from device properties
                    var friendlyName = GetDeviceProperty(deviceInfoSet, ref devInfoData, ref DEVPKEY_BusReportedDeviceDesc)
                                      ?? GetDeviceProperty(deviceInfoSet, ref devInfoData, ref DEVPKEY_FriendlyName)
                                      ?? GetDeviceProperty(deviceInfoSet, ref devInfoData, ref DEVPKEY_DeviceDesc)
                                      ?? vidPid;

                    // Trim surrounding whitespace from the name
                    friendlyName = friendlyName.Trim();

                    // Skip generic USB infrastructure devices
                    if (IsGenericDevice(friendlyName, instanceId))
                        continue;

                    // Check enabled state via CfgMgr32
                    bool isEnabled = CheckDeviceEnabled(devInfoData.DevInst);

                    devices.Add(new UsbDeviceInfo
                    {
                        VidPid = vidPid,
                        FriendlyName = friendlyName,
                        InstanceId = instanceId,
                        IsEnabled = isEnabled
                    });

                    _logger.Debug("Found USB device: {Name} ({VidPid}) Enabled={Enabled}",
                        friendlyName, vidPid, isEnabled);
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to enumerate USB devices");
        }

        _logger.Debug("Discovered {Count} USB devices", devices.Count);
        return devices;
    }

    /// <summary>
    /// Disables a USB device via CM_Disable_DevNode.
    /// Uses CM_DISABLE_UI_NOT_OK to suppress the OS "device disabled" notification.
    /// </summary>
    public (bool Success, string? Error) DisableDevice(string instanceId)
    {
        try
        {
            // CM_LOCATE_DEVNODE_NORMAL: find an active (non-phantom) devnode
            var result = CM_Locate_DevNodeW(out uint devInst, instanceId, CM_LOCATE_DEVNODE_NORMAL);

            if (result != CR_SUCCESS)
            {
                if (result == CR_NO_SUCH_DEVNODE)
                {
                    _logger.Warning("Device not found (may be unplugged): {InstanceId}", instanceId);
                    return (true, null); // Already disabled/not present — treat as success
                }
                _logger.Error("CM_Locate_DevNodeW failed for {InstanceId}: CR={Code}", instanceId, result);
                return (false, $"Device not found (CR={result})");
            }

            // Check if already disabled
            if (!CheckDeviceEnabled(devInst))
            {
                _logger.Debug("Device already disabled: {InstanceId}", instanceId);
                return (true, null);
            }

            result = CM_Disable_DevNode(devInst, CM_DISABLE_UI_NOT_OK);

            if (result != CR_SUCCESS)
            {
                _logger.Error("CM_Disable_DevNode failed for {InstanceId}: CR={Code}", instanceId, result);
                return (false, GetDeviceErrorMessage("disable", result));
            }

            _logger.Information("Disabled USB device: {InstanceId}", instanceId);
            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to disable USB device: {InstanceId}", instanceId);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Enables a USB device via CM_Enable_DevNode.
    /// </summary>
    public (bool Success, string? Error) EnableDevice(string instanceId)
    {
        try
        {
            // CM_LOCATE_DEVNODE_PHANTOM: includes phantom (disabled) devnodes
            var result = CM_Locate_DevNodeW(out uint devInst, instanceId, CM_LOCATE_DEVNODE_PHANTOM);

            if (result != CR_SUCCESS)
            {
                if (result == CR_NO_SUCH_DEVNODE)
                {
                    _logger.Warning("Device not found (may be unplugged): {InstanceId}", instanceId);
                    return (false, "Device not found (unplugged?)");
                }
                _logger.Error("CM_Locate_DevNodeW failed for {InstanceId}: CR={Code}", instanceId, result);
                return (false, $"Device not found (CR={result})");
            }

            // Check if already enabled
            if (CheckDeviceEnabled(devInst))
            {
                _logger.Debug("Device already enabled: {InstanceId}", instanceId);
                return (true, null);
            }

            result = CM_Enable_DevNode(devInst, 0);

            if (result != CR_SUCCESS)
            {
                _logger.Error("CM_Enable_DevNode failed for {InstanceId}: CR={Code}", instanceId, result);
                return (false, GetDeviceErrorMessage("enable", result));
            }

            _logger.Information("Enabled USB device: {InstanceId}", instanceId);
            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to enable USB device: {InstanceId}", instanceId);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Maps CfgMgr32 CONFIGRET error codes to user-friendly messages.
    /// </summary>
    private static string GetDeviceErrorMessage(string operation, uint crCode)
    {
        return crCode switch
        {
            40 => $"Driver doesn't support {operation}",
            23 => $"Device rejected {operation} — driver limitation",
            5 => "Device is busy or in use",
            21 => "Device not ready",
            _ => $"Device/driver error during {operation} (CR={crCode})"
        };
    }

    // Strict shape check for a VID/PID pair as the device APIs report it
    // (VID_xxxx&PID_xxxx). Anything null, empty, or malformed — e.g. from a
    // corrupted persisted preference — is rejected before it ever reaches a
    // SetupAPI enumeration.
    private static readonly Regex ValidVidPidRegex = new(
        @"^VID_[0-9A-F]{4}&PID_[0-9A-F]{4}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// True only for a well-formed VID/PID fragment. Guards the enforcement
    /// loop from acting on garbage that a corrupted personal preference could
    /// have stored.
    /// </summary>
    public static bool IsValidVidPid(string? vidPid) =>
        !string.IsNullOrEmpty(vidPid) && ValidVidPidRegex.IsMatch(vidPid);

    /// <summary>
    /// Extracts VID_xxxx&PID_xxxx from an instance ID string.
    /// </summary>
    private static string? ExtractVidPid(string instanceId)
    {
        var match = VidPidRegex.Match(instanceId);
        if (!match.Success) return null;
        return "VID_" + match.Groups[1].Value.ToUpperInvariant() +
               "&PID_" + match.Groups[2].Value.ToUpperInvariant();
    }

    /// <summary>
    /// Finds all connected USB parent device instance IDs matching a VID/PID fragment.
    /// Returns parent device node IDs (not interface children &amp;MI_xx).
    /// </summary>
    public List<string> FindInstanceIdsByVidPid(string vidPid)
    {
        var results = new List<string>();

        // Core uses VID_xxxx&PID_xxxx format (from Desktop fragments like "VID_07B5&PID_0316")
        if (!IsValidVidPid(vidPid))
        {
            _logger.Warning("Ignoring invalid VID/PID '{VidPid}' (expected VID_XXXX&PID_XXXX)", vidPid);
            return results;
        }
        var searchVidPid = vidPid.ToUpperInvariant();

        try
        {
            IntPtr deviceInfoSet = SetupDiGetClassDevsW(
                IntPtr.Zero,
                "USB",
                IntPtr.Zero,
                DIGCF_PRESENT | DIGCF_ALLCLASSES);

            if (deviceInfoSet == INVALID_HANDLE_VALUE) return results;

            try
            {
                var devInfoData = new SP_DEVINFO_DATA();
                devInfoData.cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>();

                uint index = 0;
                while (SetupDiEnumDeviceInfo(deviceInfoSet, index++, ref devInfoData))
                {
                    var instanceId = GetDeviceInstanceId(deviceInfoSet, ref devInfoData);
                    if (string.IsNullOrEmpty(instanceId)) continue;

                    // Only USB parent device nodes (not interface children)
                    if (!IsParentUsbDevice(instanceId)) continue;

                    var devVidPid = ExtractVidPid(instanceId);
                    if (string.Equals(devVidPid, searchVidPid, StringComparison.Ordinal))
                    {
                        results.Add(instanceId);
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to find devices by VID/PID: {VidPid}", vidPid);
        }

        return results;
    }

    /// <summary>
    /// Public API: Checks if a device is currently enabled by instance ID.
    /// Used by USB enforcement to verify device state before attempting disable.
    /// </summary>
    public bool IsDeviceEnabled(string instanceId)
    {
        try
        {
            var result = CM_Locate_DevNodeW(out uint devInst, instanceId, CM_LOCATE_DEVNODE_PHANTOM);
            if (result != CR_SUCCESS) return false;
            return CheckDeviceEnabled(devInst);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if a device is enabled using CM_Get_DevNode_Status.
    /// Returns true if the device is not disabled.
    /// </summary>
    private bool CheckDeviceEnabled(uint devInst)
    {
        var result = CM_Get_DevNode_Status(out uint status, out uint problem, devInst, 0);
        if (result != CR_SUCCESS) return false;

        // Device is disabled if it has a problem with CM_PROB_DISABLED
        if ((status & DN_HAS_PROBLEM) != 0 && problem == CM_PROB_DISABLED)
            return false;

        return true;
    }

    /// <summary>
    /// Filters to keep only parent USB device nodes (USB\VID_xxxx&PID_xxxx lines).
    /// Excludes interface children (&MI_xx) and root devices.
    /// </summary>
    private static bool IsParentUsbDevice(string instanceId)
    {
        if (!instanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!instanceId.Contains("VID_", StringComparison.OrdinalIgnoreCase))
            return false;

        // Interface children have &MI_xx suffix
        if (instanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
            return false;

        // USB root hubs
        if (instanceId.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Identifies generic USB infrastructure devices that should be filtered from the list.
    /// </summary>
    private static bool IsGenericDevice(string friendlyName, string instanceId)
    {
        var nameLower = friendlyName.ToLowerInvariant();

        // Hubs
        if (nameLower.Contains("generic usb hub") ||
            nameLower.Contains("usb hub") ||
            nameLower.Contains("usb root hub") ||
            nameLower.Contains("host controller") ||
            nameLower.Contains("usb composite device") ||
            nameLower.Contains("bluetooth") ||
            nameLower.Contains("unknown usb device"))
            return true;

        // Known chipset/controller VIDs
        var instLower = instanceId.ToLowerInvariant();
        if (instLower.Contains("vid_8087") || // Intel
            instLower.Contains("vid_05e3") ||   // Genesys Logic hub
            instLower.Contains("vid_1a40") ||   // StarTech hub
            instLower.Contains("vid_048d"))     // ITE Tech
            return true;

        return false;
    }

    /// <summary>
    /// Gets the device instance ID for an enumerated device.
    /// </summary>
    private static string? GetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA devInfoData)
    {
        char[] buffer = new char[512];
        if (SetupDiGetDeviceInstanceIdW(deviceInfoSet, ref devInfoData, buffer, (uint)buffer.Length, out _))
        {
            return new string(buffer).TrimEnd('\0');
        }
        return null;
    }

    /// <summary>
    /// Gets a device property as a string.
    /// </summary>
    private static string? GetDeviceProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA devInfoData,
        ref DEVPROPKEY propertyKey)
    {
        SetupDiGetDevicePropertyW(deviceInfoSet, ref devInfoData, ref propertyKey,
            out _, null, 0, out uint requiredSize, 0);

        if (requiredSize == 0) return null;

        var buffer = new byte[requiredSize];
        if (SetupDiGetDevicePropertyW(deviceInfoSet, ref devInfoData, ref propertyKey,
            out _, buffer, requiredSize, out _, 0))
        {
            var str = Encoding.Unicode.GetString(buffer).TrimEnd('\0');
            return string.IsNullOrWhiteSpace(str) ? null : str;
        }

        return null;
    }
}
