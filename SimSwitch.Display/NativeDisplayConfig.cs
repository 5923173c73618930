/*
 * Declares the user32 entry points and native structs that read and change the monitor layout, in
 * two families: CCD (paths and modes) and GDI (per-device DEVMODE). In the CCD flow,
 * GetDisplayConfigBufferSizes sizes the arrays, QueryDisplayConfig fills them, callers edit
 * elements in place, and SetDisplayConfig takes them back. GetTargetName turns a path's target
 * adapter and id into monitor strings. In the GDI flow, several ChangeDisplaySettingsEx calls can
 * be staged with CDS_NORESET and then committed together, after which NotifyShellDisplayChanged
 * tells the shell to re-read the layout.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SimSwitch.Display;

/// <summary>
/// QueryDisplayConfig flags (QDC_*).
/// </summary>
[Flags]
internal enum QDC : uint
{
    /// <summary>
    /// Pass the same flags to GetDisplayConfigBufferSizes and QueryDisplayConfig, or the reported
    /// counts may not fit the query.
    /// </summary>
    QDC_ONLY_ACTIVE_PATHS = 0x00000002,
}

/// <summary>
/// user32 bindings for the CCD display-configuration API (QueryDisplayConfig, SetDisplayConfig,
/// DisplayConfigGetDeviceInfo) and the GDI display, cursor and metrics calls the program needs.
/// The structs use the native layouts and public fields, so callers can edit array elements in place.
/// </summary>
internal static class NativeDisplayConfig
{
    // SetDisplayConfig flags
    public const uint SDC_TOPOLOGY_EXTEND = 0x00000004;
    /// <summary>
    /// Equals the four topology bits OR'd together, so it already contains SDC_TOPOLOGY_EXTEND and
    /// the two must not be combined.
    /// </summary>
    public const uint SDC_USE_DATABASE_CURRENT = 0x0000000F;
    /// <summary>
    /// With this flag SetDisplayConfig uses the arrays passed in; topology-only calls pass null
    /// arrays with zero counts instead.
    /// </summary>
    public const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x00000020;
    public const uint SDC_APPLY = 0x00000080;
    public const uint SDC_SAVE_TO_DATABASE = 0x00000200;

    /// <summary>
    /// Only mode entries whose InfoType has this value may be read through SourceMode.
    /// </summary>
    public const uint DISPLAYCONFIG_MODE_SOURCE = 1;
    /// <summary>
    /// A path index with this value has no entry in the mode array, so test for it before indexing.
    /// </summary>
    public const uint DISPLAYCONFIG_PATH_MODE_IDX_INVALID = 0xFFFFFFFF;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;

    // GetSystemMetrics indices
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;

    // GDI (EnumDisplayDevices / EnumDisplaySettings / ChangeDisplaySettingsEx)
    public const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x00000001;
    public const uint DISPLAY_DEVICE_PRIMARY_DEVICE = 0x00000004;
    /// <summary>
    /// Passed as iModeNum, this reads the active mode instead of an entry from the device's mode
    /// list.
    /// </summary>
    public const int ENUM_CURRENT_SETTINGS = -1;
    /// <summary>
    /// Must be set in dmFields, or dmPositionX/dmPositionY are ignored.
    /// </summary>
    public const uint DM_POSITION = 0x00000020;
    public const uint CDS_UPDATEREGISTRY = 0x00000001;
    /// <summary>
    /// The primary monitor's position must be 0,0.
    /// </summary>
    public const uint CDS_SET_PRIMARY = 0x00000010;
    /// <summary>
    /// Stores the change without applying it; the pointer overload called with nulls then applies
    /// all staged changes at once.
    /// </summary>
    public const uint CDS_NORESET = 0x10000000;
    /// <summary>
    /// ChangeDisplaySettingsEx returns DISP_CHANGE codes, not Win32 errors; only this value means
    /// success.
    /// </summary>
    public const int DISP_CHANGE_SUCCESSFUL = 0;

    /// <summary>
    /// 0xFFFF addresses every top-level window.
    /// </summary>
    private static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    private const uint WM_SETTINGCHANGE = 0x001A;
    /// <summary>
    /// Hung windows are skipped, so the broadcast cannot block on them beyond the 1000 ms timeout.
    /// </summary>
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    /// <summary>
    /// This and the other CCD calls return Win32 error codes (0 on success) rather than throwing.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetDisplayConfigBufferSizes(
        QDC flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    /// <summary>
    /// On entry the counts must be the array lengths, and on return they hold the filled counts. If
    /// the layout changes after the size query, the call can fail with an insufficient-buffer
    /// error.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int QueryDisplayConfig(
        QDC flags,
        ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        IntPtr currentTopologyId);

    /// <summary>
    /// The arrays are nullable so that topology-only calls can pass null.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int SetDisplayConfig(
        uint numPathArrayElements, DISPLAYCONFIG_PATH_INFO[]? pathArray,
        uint numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO[]? modeInfoArray,
        uint flags);

    /// <summary>
    /// Private because the request header must be built exactly as GetTargetName does.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINTL lpPoint);

    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Set DISPLAY_DEVICE.cb first. Raise iDevNum from 0 until the call returns false: a null
    /// lpDevice lists adapters, while an adapter name lists its monitors.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplayDevices(
        string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    /// <summary>
    /// dmSize must be set before the call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplaySettings(string deviceName, int iModeNum, ref DEVMODE lpDevMode);

    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsEx(
        string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

    /// <summary>
    /// Overload taking a raw DEVMODE pointer; called with nulls to apply changes staged with CDS_NORESET.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsEx(
        string? lpszDeviceName, IntPtr lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

    /// <summary>
    /// SetLastError lets the parameterless Win32Exception pick up the broadcast's error code.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out UIntPtr lpdwResult);

    /// <summary>
    /// Looks up the monitor friendly name and device path of a target. Returns empty strings when
    /// DisplayConfigGetDeviceInfo fails, so one unreadable target does not abort the caller's loop.
    /// </summary>
    public static TargetName GetTargetName(LUID adapterId, uint targetId)
    {
        // Size must be the whole 420-byte struct, not just the header, or the driver rejects the
        // request; AdapterId and Id are a path's TargetInfo values.
        var request = new DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            Header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                Type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                Size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                AdapterId = adapterId,
                Id = targetId,
            },
        };

        // The ?? fallbacks keep both TargetName strings non-null even when the marshaller yields
        // null.
        return DisplayConfigGetDeviceInfo(ref request) == 0
            ? new TargetName(request.MonitorFriendlyDeviceName ?? string.Empty, request.MonitorDevicePath ?? string.Empty)
            : new TargetName(string.Empty, string.Empty);
    }

    /// <summary>
    /// Broadcasts WM_SETTINGCHANGE to all top-level windows so the shell re-reads the display layout
    /// (taskbar placement). Throws <see cref="Win32Exception"/> when the broadcast fails.
    /// </summary>
    public static void NotifyShellDisplayChanged()
    {
        // A zero result means the broadcast failed or timed out.
        if (SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, UIntPtr.Zero, IntPtr.Zero,
                SMTO_ABORTIFHUNG, 1000, out _) == IntPtr.Zero)
        {
            throw new Win32Exception();
        }
    }

    /// <summary>Friendly name and device path of a display target.</summary>
    public readonly record struct TargetName(string FriendlyName, string DevicePath);

    /// <summary>
    /// Adapters match only when both parts are equal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTL
    {
        public int X;
        public int Y;
    }

    /// <summary>DISPLAYCONFIG_PATH_INFO (72 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_INFO
    {
        /// <summary>
        /// One source-to-target route. Its ModeInfoIdx fields index the mode array returned by the
        /// same query.
        /// </summary>
        public DISPLAYCONFIG_PATH_SOURCE_INFO SourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO TargetInfo;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID AdapterId;
        public uint Id;
        /// <summary>
        /// Index of this source's mode entry, or DISPLAYCONFIG_PATH_MODE_IDX_INVALID.
        /// </summary>
        public uint ModeInfoIdx;
        public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID AdapterId;
        public uint Id;
        public uint ModeInfoIdx;
        public uint OutputTechnology;
        public uint Rotation;
        public uint Scaling;
        public uint RefreshRateNumerator;
        public uint RefreshRateDenominator;
        public uint ScanLineOrdering;
        /// <summary>
        /// A Win32 BOOL: any nonzero value means the target is available.
        /// </summary>
        public int TargetAvailable;
        public uint StatusFlags;
    }

    /// <summary>
    /// DISPLAYCONFIG_MODE_INFO (64 bytes). The union at offset 16 also holds the target mode
    /// (48 bytes) and desktop image info; only the source mode is read here, and Size keeps the
    /// other variants' bytes intact when modes are copied back to SetDisplayConfig.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct DISPLAYCONFIG_MODE_INFO
    {
        /// <summary>
        /// Selects which union variant at offset 16 is valid.
        /// </summary>
        [FieldOffset(0)] public uint InfoType;
        [FieldOffset(4)] public uint Id;
        [FieldOffset(8)] public LUID AdapterId;
        [FieldOffset(16)] public DISPLAYCONFIG_SOURCE_MODE SourceMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_SOURCE_MODE
    {
        public uint Width;
        public uint Height;
        public uint PixelFormat;
        /// <summary>
        /// Top-left corner in desktop coordinates; the primary sits at 0,0, and moving a monitor
        /// means changing this value.
        /// </summary>
        public POINTL Position;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public uint Type;
        public uint Size;
        public LUID AdapterId;
        public uint Id;
    }

    /// <summary>DISPLAYCONFIG_TARGET_DEVICE_NAME (420 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        /// <summary>
        /// Fixed 64- and 128-character buffers; the marshaller stops each string at its first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string MonitorDevicePath;
    }

    /// <summary>DISPLAY_DEVICEW (840 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;DISPLAY_DEVICE&gt;() (840) before enumerating.
        /// </summary>
        public uint cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        /// <summary>
        /// Test this against DISPLAY_DEVICE_ATTACHED_TO_DESKTOP and DISPLAY_DEVICE_PRIMARY_DEVICE.
        /// </summary>
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW with the display variant of its first union (220 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        /// <summary>
        /// Must be Marshal.SizeOf&lt;DEVMODE&gt;() (220) before EnumDisplaySettings, which then
        /// fills the remaining fields.
        /// </summary>
        public short dmSize;
        public short dmDriverExtra;
        /// <summary>
        /// This bitmask tells ChangeDisplaySettingsEx which fields to apply.
        /// </summary>
        public uint dmFields;
        /// <summary>
        /// These overlay the printer union's first fields and hold virtual-screen coordinates.
        /// </summary>
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }
}
