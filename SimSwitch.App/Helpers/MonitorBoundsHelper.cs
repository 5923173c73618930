using System.Runtime.InteropServices;
using System.Windows;
using Serilog;

namespace SimSwitch.App.Helpers;

/// <summary>
/// Checks rectangles against the current monitors, so windows saved on a monitor that is gone (or
/// after a resolution change) can be brought back on screen.
/// </summary>
public static class MonitorBoundsHelper
{
    private static readonly ILogger Logger = Log.ForContext(typeof(MonitorBoundsHelper));

    /// <summary>
    /// True when at least <paramref name="minVisible"/> by <paramref name="minVisible"/> DIPs of
    /// <paramref name="rect"/> (or all of it, if it is smaller) overlap the work area of some monitor.
    /// </summary>
    public static bool IsVisibleOnAnyMonitor(Rect rect, double minVisible = 50)
    {
        if (rect.IsEmpty || double.IsNaN(rect.X) || double.IsNaN(rect.Y))
            return false;

        var needWidth = Math.Min(minVisible, rect.Width);
        var needHeight = Math.Min(minVisible, rect.Height);

        List<Rect> areas;
        try
        {
            // Work areas come in device pixels; WPF positions are DIPs at the system DPI, since the
            // app does not declare per-monitor awareness.
            var scale = GetSystemDpi() / 96.0;
            areas = GetWorkAreas()
                .Select(w => new Rect(w.Left / scale, w.Top / scale, w.Width / scale, w.Height / scale))
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Monitor enumeration failed; using the virtual screen");
            areas = [];
        }

        if (areas.Count == 0)
            areas.Add(new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight));

        return areas.Any(area =>
        {
            var overlap = Rect.Intersect(area, rect);
            return !overlap.IsEmpty && overlap.Width >= needWidth && overlap.Height >= needHeight;
        });
    }

    /// <summary>Top-left corner that centres a window of the given size in the primary work area.</summary>
    public static Point CenterOnPrimary(double width, double height)
    {
        var wa = SystemParameters.WorkArea;
        // Never above or left of the work area, so the title bar stays reachable.
        return new Point(
            Math.Max(wa.Left, wa.Left + (wa.Width - width) / 2),
            Math.Max(wa.Top, wa.Top + (wa.Height - height) / 2));
    }

    /// <summary>Pixel version for other processes' windows: a minVisible-square overlap with a work area.</summary>
    internal static bool IsPixelRectVisible(PixelRect rect, int minVisible = 50)
    {
        var needWidth = Math.Min(minVisible, rect.Width);
        var needHeight = Math.Min(minVisible, rect.Height);
        return rect.Width > 0 && rect.Height > 0 && GetWorkAreas().Any(work =>
        {
            var overlap = work.Intersect(rect);
            return overlap.Width >= needWidth && overlap.Height >= needHeight;
        });
    }

    /// <summary>Bounds and work area of the monitor nearest to a pixel rectangle.</summary>
    internal static (IntPtr Handle, PixelRect Bounds, PixelRect Work) GetNearestMonitor(PixelRect rect)
    {
        var monitor = MonitorFromRect(ref rect, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        return GetMonitorInfoW(monitor, ref info) ? (monitor, info.rcMonitor, info.rcWork) : (monitor, rect, rect);
    }

    /// <summary>Handle of the monitor a window is on (nearest when it is off screen).</summary>
    internal static IntPtr GetWindowMonitor(IntPtr hwnd) => MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

    private static List<PixelRect> GetWorkAreas()
    {
        var result = new List<PixelRect>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfoW(monitor, ref info))
                result.Add(info.rcWork);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private static uint GetSystemDpi()
    {
        try { return GetDpiForSystem() is var dpi and > 0 ? dpi : 96; }
        catch (EntryPointNotFoundException) { return 96; } // before Windows 10 1607
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public PixelRect rcMonitor;
        public PixelRect rcWork;
        public uint dwFlags;
    }

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, IntPtr lprcMonitor, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref PixelRect lprc, uint dwFlags);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
}

/// <summary>A rectangle in device pixels, laid out like the Win32 RECT so it can be passed to user32.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PixelRect(int left, int top, int right, int bottom)
{
    public int Left = left, Top = top, Right = right, Bottom = bottom;

    public readonly int Width => Right - Left;
    public readonly int Height => Bottom - Top;

    public static PixelRect FromSize(int x, int y, int width, int height) => new(x, y, x + width, y + height);

    public readonly PixelRect Offset(int dx, int dy) => new(Left + dx, Top + dy, Right + dx, Bottom + dy);

    /// <summary>The overlap with another rectangle; zero-sized when they do not overlap.</summary>
    public readonly PixelRect Intersect(PixelRect other)
    {
        var left = Math.Max(Left, other.Left);
        var top = Math.Max(Top, other.Top);
        return new PixelRect(left, top, Math.Max(left, Math.Min(Right, other.Right)), Math.Max(top, Math.Min(Bottom, other.Bottom)));
    }

    /// <summary>True when every edge is within <paramref name="tolerance"/> pixels of the other's.</summary>
    public readonly bool IsNear(PixelRect other, int tolerance) =>
        Math.Abs(Left - other.Left) <= tolerance && Math.Abs(Top - other.Top) <= tolerance &&
        Math.Abs(Right - other.Right) <= tolerance && Math.Abs(Bottom - other.Bottom) <= tolerance;

    public override readonly string ToString() => $"{Left},{Top} {Width}x{Height}";
}
