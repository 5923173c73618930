using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Serilog;
using SimSwitch.Core;
using SimSwitch.Core.Helpers;
using SimSwitch.Core.Models;

namespace SimSwitch.App.Helpers;

/// <summary>
/// Reads and places other programs' top-level windows: captures the open windows for a profile,
/// puts launched apps where their profile says, keeps them there for a while, and snapshots and
/// restores the other windows around a display change. Everything here uses user32 directly and
/// may run on any thread; failures are logged and reported as false, never thrown.
/// </summary>
public static class WindowLayoutHelper
{
    private static readonly ILogger Logger = Log.ForContext(typeof(WindowLayoutHelper));

    private const string Normal = "Normal", Maximized = "Maximized", Minimized = "Minimized";
    private static readonly TimeSpan LaunchedWindowTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RunningWindowTimeout = TimeSpan.FromSeconds(3);
    /// <summary>How long a found window is watched, since apps often move themselves once shown.</summary>
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(5);
    private const int PollIntervalMs = 250;
    private const int SettleIntervalMs = 500;

    private static readonly string SnapshotPath = Path.Combine(AppPaths.DataDirectory, "window-snapshots.json");
    private static readonly object SnapshotLock = new();
    /// <summary>Last window layout per profile id, loaded from <see cref="SnapshotPath"/> on first use.</summary>
    private static Dictionary<Guid, WindowSnapshot>? _snapshots;
    // Set by SnapshotAllWindows, which the switcher calls only when the display layout changes.
    private static bool _displayChangedSinceRestore;

    // ==================== Capture (profile editor) ====================

    /// <summary>
    /// The open app windows as launch entries: one per executable (its topmost window), with the
    /// window's restored rectangle in screen pixels and its state. Programs in the Windows folder
    /// (Explorer, Settings, the Store app host) and windows whose executable cannot be read are skipped.
    /// </summary>
    public static List<AppLaunchConfig> CaptureCurrentWindowLayout()
    {
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
        var result = new List<AppLaunchConfig>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var window in EnumerateAppWindows())
        {
            if (window.ExePath.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase) || seen.Contains(window.ExePath))
                continue;
            if (ReadPlacement(window.Handle) is not { } placement)
                continue;

            seen.Add(window.ExePath);
            result.Add(new AppLaunchConfig
            {
                ExecutablePath = window.ExePath,
                DisplayName = DescribeApp(window.ExePath, window.Title),
                WindowX = placement.Rect.Left,
                WindowY = placement.Rect.Top,
                WindowWidth = placement.Rect.Width,
                WindowHeight = placement.Rect.Height,
                WindowState = placement.State
            });
        }

        Logger.Information("Captured window layout: {Count} apps", result.Count);
        return result;
    }

    // ==================== Launched apps (ProfileSwitcher callbacks) ====================

    /// <summary>
    /// Places a launched app's window at its saved rectangle and state. Waits up to 20 s for a window
    /// of <paramref name="launched"/> (or, when it is null because the app was already running, up to
    /// 3 s for a window of the app's executable), then keeps it there for a few seconds in case the
    /// app moves itself. The process handle is not used after the returned task completes.
    /// </summary>
    public static async Task<bool> RestoreWindowPositionAsync(AppLaunchConfig app, Process? launched)
    {
        if (!TryGetTarget(app, out var target, out var state))
            return false;

        int? processId = null;
        try { processId = launched?.Id; }
        catch (InvalidOperationException) { /* no process behind the handle: find the window by executable */ }

        try
        {
            var findDeadline = DateTime.UtcNow + (launched != null ? LaunchedWindowTimeout : RunningWindowTimeout);
            DateTime? settleDeadline = null;
            var confirmations = 0;

            while (true)
            {
                var hwnd = FindAppWindow(app, processId);
                if (hwnd != IntPtr.Zero)
                {
                    settleDeadline ??= DateTime.UtcNow + SettleTimeout;
                    // Placed once the window is seen at the target on two checks in a row.
                    if (IsAtTarget(hwnd, target, state))
                    {
                        if (++confirmations >= 2)
                        {
                            Logger.Information("Placed {App} at {Rect} ({State})", app.DisplayName, target, state);
                            return true;
                        }
                    }
                    else
                    {
                        confirmations = 0;
                        ApplyPlacement(hwnd, target, state);
                    }
                }

                if (DateTime.UtcNow > (settleDeadline ?? findDeadline))
                    break;
                await Task.Delay(hwnd == IntPtr.Zero ? PollIntervalMs : SettleIntervalMs);
            }

            Logger.Warning(settleDeadline == null
                ? "No window found for {App}; it was not positioned"
                : "{App} did not stay at its saved position", app.DisplayName);
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Positioning {App} failed", app.DisplayName);
            return false;
        }
    }

    /// <summary>
    /// One cheap pass of the continuous reposition: if the app's window is open and not at its saved
    /// rectangle and state, it is moved back. True when the window was moved.
    /// </summary>
    public static bool TryRepositionExistingWindow(AppLaunchConfig app)
    {
        if (!TryGetTarget(app, out var target, out var state))
            return false;

        try
        {
            var hwnd = FindAppWindow(app, null);
            if (hwnd == IntPtr.Zero || IsAtTarget(hwnd, target, state))
                return false;

            Logger.Debug("Moving {App} back to {Rect} ({State})", app.DisplayName, target, state);
            return ApplyPlacement(hwnd, target, state);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Reposition of {App} failed", app.DisplayName);
            return false;
        }
    }

    // ==================== Stray windows around a display change ====================

    /// <summary>
    /// Records every app window (executable, title, rectangle, state) as the layout of the profile
    /// being left, replacing that profile's previous snapshot in memory and in window-snapshots.json.
    /// </summary>
    public static void SnapshotAllWindows(Guid sourceProfileId)
    {
        try
        {
            var windows = new List<SnapshotWindow>();
            foreach (var window in EnumerateAppWindows())
            {
                if (ReadPlacement(window.Handle) is not { } placement)
                    continue;
                windows.Add(new SnapshotWindow(window.ExePath, window.Title, placement.Rect.Left, placement.Rect.Top,
                    placement.Rect.Width, placement.Rect.Height, placement.State));
            }

            lock (SnapshotLock)
            {
                var snapshots = LoadSnapshotsLocked();
                snapshots[sourceProfileId] = new WindowSnapshot(DateTime.UtcNow, windows);
                SaveSnapshotsLocked(snapshots);
                _displayChangedSinceRestore = true;
            }
            Logger.Information("Snapshot of {Count} windows taken for profile {ProfileId}", windows.Count, sourceProfileId);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Window snapshot for profile {ProfileId} failed", sourceProfileId);
        }
    }

    /// <summary>
    /// Puts windows back where they were the last time <paramref name="newProfileId"/> was left, i.e.
    /// the last time its display layout was active. Apps of the profile itself are skipped (they are
    /// placed by their own settings). Windows are matched by executable, and by title when an
    /// executable has several; only windows that moved and whose saved rectangle is on a current
    /// monitor are touched. A second pass catches windows Windows was still migrating. Nothing is
    /// restored after a switch that did not change the display layout, since no window was migrated.
    /// </summary>
    public static async Task RestoreStrayWindows(Guid newProfileId, HashSet<string> profileAppExePaths)
    {
        WindowSnapshot? snapshot;
        lock (SnapshotLock)
        {
            if (!_displayChangedSinceRestore)
            {
                Logger.Debug("Display layout unchanged; no stray windows to restore");
                return;
            }
            _displayChangedSinceRestore = false;
            LoadSnapshotsLocked().TryGetValue(newProfileId, out snapshot);
        }
        if (snapshot?.Windows is not { Count: > 0 })
        {
            Logger.Debug("No window snapshot for profile {ProfileId}; nothing to restore", newProfileId);
            return;
        }

        var excluded = new HashSet<string>(profileAppExePaths, StringComparer.OrdinalIgnoreCase);
        var entries = snapshot.Windows.Where(w => !excluded.Contains(w.ExePath)).ToList();
        try
        {
            for (var pass = 0; pass < 2; pass++)
            {
                if (pass > 0)
                    await Task.Delay(1500);
                var moved = RestorePass(entries, excluded);
                Logger.Information("Stray window restore pass {Pass}: {Moved} of {Count} windows moved back (snapshot of {Taken:u})",
                    pass + 1, moved, entries.Count, snapshot.TakenUtc);
                if (moved == 0)
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Stray window restore for profile {ProfileId} failed", newProfileId);
        }
    }

    private static int RestorePass(List<SnapshotWindow> entries, HashSet<string> excluded)
    {
        var windows = EnumerateAppWindows().Where(w => !excluded.Contains(w.ExePath)).ToList();
        var used = new HashSet<IntPtr>();
        var moved = 0;

        foreach (var group in entries.GroupBy(e => e.ExePath, StringComparer.OrdinalIgnoreCase))
        {
            var candidates = windows.Where(w => string.Equals(w.ExePath, group.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            var single = group.Count() == 1 && candidates.Count == 1;
            foreach (var entry in group)
            {
                // An exact title wins; a lone window of a lone entry matches even if its title changed.
                var window = candidates.FirstOrDefault(w => !used.Contains(w.Handle) && w.Title == entry.Title)
                             ?? (single ? candidates[0] : null);
                if (window == null || !used.Add(window.Handle))
                    continue;

                var target = PixelRect.FromSize(entry.X, entry.Y, entry.Width, entry.Height);
                if (!MonitorBoundsHelper.IsPixelRectVisible(target) || IsAtTarget(window.Handle, target, entry.State))
                    continue;
                if (ApplyPlacement(window.Handle, target, entry.State))
                {
                    moved++;
                    Logger.Debug("Restored '{Title}' ({Exe}) to {Rect}", window.Title, window.ExePath, target);
                }
            }
        }
        return moved;
    }

    private static Dictionary<Guid, WindowSnapshot> LoadSnapshotsLocked()
    {
        if (_snapshots != null)
            return _snapshots;
        _snapshots = [];
        try
        {
            if (File.Exists(SnapshotPath))
                _snapshots = JsonSerializer.Deserialize<Dictionary<Guid, WindowSnapshot>>(File.ReadAllText(SnapshotPath)) ?? [];
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not read window snapshots from {Path}", SnapshotPath);
        }
        return _snapshots;
    }

    private static void SaveSnapshotsLocked(Dictionary<Guid, WindowSnapshot> snapshots)
    {
        try
        {
            AppPaths.EnsureDataDirectory();
            // Written through a temp file, so a crash mid-write never leaves a broken cache.
            AtomicFile.WriteAllText(SnapshotPath, JsonSerializer.Serialize(snapshots));
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not save window snapshots to {Path}; they stay in memory", SnapshotPath);
        }
    }

    // ==================== Finding and placing windows ====================

    private static bool TryGetTarget(AppLaunchConfig app, out PixelRect target, out string state)
    {
        state = string.Equals(app.WindowState, Maximized, StringComparison.OrdinalIgnoreCase) ? Maximized
              : string.Equals(app.WindowState, Minimized, StringComparison.OrdinalIgnoreCase) ? Minimized
              : Normal;
        target = app.HasWindowPosition
            ? PixelRect.FromSize(app.WindowX!.Value, app.WindowY!.Value, app.WindowWidth!.Value, app.WindowHeight!.Value)
            : default;
        return target.Width > 0 && target.Height > 0;
    }

    /// <summary>
    /// The app's window: one of the launched process if it has one, else one whose executable path
    /// matches, else one whose process name matches (covers launchers and single-instance apps).
    /// A window titled with the display name is preferred over the topmost one.
    /// </summary>
    private static IntPtr FindAppWindow(AppLaunchConfig app, int? processId)
    {
        var windows = EnumerateAppWindows();
        var matches = processId is { } id ? windows.Where(w => w.ProcessId == id).ToList() : [];
        if (matches.Count == 0)
            matches = windows.Where(w => string.Equals(w.ExePath, app.ExecutablePath, StringComparison.OrdinalIgnoreCase)).ToList();
        var name = Path.GetFileNameWithoutExtension(app.ExecutablePath);
        if (matches.Count == 0 && name.Length > 0)
            matches = windows.Where(w => string.Equals(Path.GetFileNameWithoutExtension(w.ExePath), name, StringComparison.OrdinalIgnoreCase)).ToList();

        var best = matches.FirstOrDefault(w => app.DisplayName.Length > 0 && w.Title.Contains(app.DisplayName, StringComparison.OrdinalIgnoreCase))
                   ?? matches.FirstOrDefault();
        return best?.Handle ?? IntPtr.Zero;
    }

    /// <summary>True when the window is in the target state, and at the target rectangle (or, when maximized, on its monitor).</summary>
    private static bool IsAtTarget(IntPtr hwnd, PixelRect target, string state)
    {
        if (ReadPlacement(hwnd) is not { } current || current.State != state)
            return false;
        return state == Maximized
            ? MonitorBoundsHelper.GetWindowMonitor(hwnd) == MonitorBoundsHelper.GetNearestMonitor(target).Handle
            : current.Rect.IsNear(target, 4);
    }

    /// <summary>The window's state and its restored rectangle in screen pixels; null when it has no size.</summary>
    private static Placement? ReadPlacement(IntPtr hwnd)
    {
        var wp = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
        if (!NativeMethods.GetWindowPlacement(hwnd, ref wp))
            return null;

        var state = NativeMethods.IsIconic(hwnd) ? Minimized : NativeMethods.IsZoomed(hwnd) ? Maximized : Normal;
        // A normal window is read as it is on screen (a snapped window differs from its restored
        // rectangle); otherwise the restored rectangle is used.
        var rect = state == Normal && NativeMethods.GetWindowRect(hwnd, out var onScreen)
            ? onScreen
            : WorkspaceToScreen(wp.rcNormalPosition);
        return rect.Width > 0 && rect.Height > 0 ? new Placement(rect, state) : null;
    }

    /// <summary>
    /// Sets the window's restored rectangle and state with SetWindowPlacement, posted asynchronously so
    /// a hung app cannot block the caller. A maximized target is first restored at the saved
    /// rectangle so that it maximizes on the saved monitor.
    /// </summary>
    private static bool ApplyPlacement(IntPtr hwnd, PixelRect target, string state)
    {
        var normal = ScreenToWorkspace(target);
        if (state == Minimized)
            return SetPlacement(hwnd, normal, NativeMethods.SW_SHOWMINNOACTIVE);
        var placed = SetPlacement(hwnd, normal, NativeMethods.SW_SHOWNOACTIVATE);
        if (state == Maximized)
            placed = SetPlacement(hwnd, normal, NativeMethods.SW_SHOWMAXIMIZED) && placed;
        return placed;
    }

    private static bool SetPlacement(IntPtr hwnd, PixelRect normal, int showCmd)
    {
        var wp = new NativeMethods.WINDOWPLACEMENT
        {
            length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>(),
            flags = NativeMethods.WPF_ASYNCWINDOWPLACEMENT,
            showCmd = showCmd,
            ptMinPosition = new NativeMethods.POINT { X = -1, Y = -1 },
            ptMaxPosition = new NativeMethods.POINT { X = -1, Y = -1 },
            rcNormalPosition = normal
        };
        return NativeMethods.SetWindowPlacement(hwnd, ref wp);
    }

    // WINDOWPLACEMENT rectangles of top-level windows are in workspace coordinates: relative to the
    // work area of the monitor they fall on, so a taskbar at the top or left shifts them.
    private static PixelRect WorkspaceToScreen(PixelRect rect)
    {
        var (_, bounds, work) = MonitorBoundsHelper.GetNearestMonitor(rect);
        return rect.Offset(work.Left - bounds.Left, work.Top - bounds.Top);
    }

    private static PixelRect ScreenToWorkspace(PixelRect rect)
    {
        var (_, bounds, work) = MonitorBoundsHelper.GetNearestMonitor(rect);
        // The monitor is chosen from the shifted rectangle, as Windows does when converting back.
        (_, bounds, work) = MonitorBoundsHelper.GetNearestMonitor(rect.Offset(bounds.Left - work.Left, bounds.Top - work.Top));
        return rect.Offset(bounds.Left - work.Left, bounds.Top - work.Top);
    }

    private static string DescribeApp(string exePath, string title)
    {
        try
        {
            var description = FileVersionInfo.GetVersionInfo(exePath).FileDescription;
            if (!string.IsNullOrWhiteSpace(description))
                return description.Trim();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "No version info for {Exe}", exePath);
        }
        return title;
    }

    /// <summary>
    /// Visible, titled, unowned top-level windows of other processes, in z-order (topmost first).
    /// Tool windows, cloaked windows (suspended Store apps, other virtual desktops), the desktop
    /// and taskbar, and windows whose executable cannot be read are left out.
    /// </summary>
    private static List<AppWindow> EnumerateAppWindows()
    {
        // Handles are collected first so nothing can throw inside the native callback.
        var handles = new List<IntPtr>();
        NativeMethods.EnumWindows((hwnd, _) => { handles.Add(hwnd); return true; }, IntPtr.Zero);

        var ownProcessId = Environment.ProcessId;
        var exeByProcess = new Dictionary<int, string?>();
        var result = new List<AppWindow>();
        foreach (var hwnd in handles)
        {
            if (!NativeMethods.IsAppWindow(hwnd))
                continue;
            var pid = NativeMethods.GetProcessId(hwnd);
            if (pid == 0 || pid == ownProcessId)
                continue;
            var title = NativeMethods.GetTitle(hwnd);
            if (title.Length == 0)
                continue;
            if (!exeByProcess.TryGetValue(pid, out var exePath))
                exeByProcess[pid] = exePath = NativeMethods.GetProcessPath(pid);
            if (exePath != null)
                result.Add(new AppWindow(hwnd, pid, title, exePath));
        }
        return result;
    }

    private sealed record AppWindow(IntPtr Handle, int ProcessId, string Title, string ExePath);

    private readonly record struct Placement(PixelRect Rect, string State);

    /// <summary>One profile's last layout, as stored in window-snapshots.json.</summary>
    private sealed record WindowSnapshot(DateTime TakenUtc, List<SnapshotWindow> Windows);

    private sealed record SnapshotWindow(string ExePath, string Title, int X, int Y, int Width, int Height, string State);

    /// <summary>user32, dwmapi and kernel32 calls. Off Windows every call throws DllNotFoundException.</summary>
    private static class NativeMethods
    {
        public const int SW_SHOWMAXIMIZED = 3, SW_SHOWNOACTIVATE = 4, SW_SHOWMINNOACTIVE = 7;
        public const int WPF_ASYNCWINDOWPLACEMENT = 0x0004;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint GW_OWNER = 4;
        private const int DWMWA_CLOAKED = 14;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>Desktop, its wallpaper host and the taskbars: visible and titled, but not app windows.</summary>
        private static readonly HashSet<string> ShellClasses = ["Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd"];

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length, flags, showCmd;
            public POINT ptMinPosition, ptMaxPosition;
            public PixelRect rcNormalPosition;
        }

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLengthW(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hWnd, char[] lpString, int nMaxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr hWnd, char[] lpClassName, int nMaxCount);
        // The 32-bit variant suffices: the extended style is a 32-bit value on every platform.
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out PixelRect lpRect);
        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr hProcess, int dwFlags, char[] lpExeName, ref int lpdwSize);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>Id of the process owning the window; 0 when the window is gone.</summary>
        public static int GetProcessId(IntPtr hWnd) =>
            GetWindowThreadProcessId(hWnd, out var processId) == 0 ? 0 : (int)processId;

        /// <summary>Visible, unowned, not a tool window, not cloaked, and not part of the shell.</summary>
        public static bool IsAppWindow(IntPtr hwnd)
        {
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GW_OWNER) != IntPtr.Zero)
                return false;
            if ((GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0)
                return false;
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
                return false;
            var buffer = new char[64];
            var length = GetClassNameW(hwnd, buffer, buffer.Length);
            return !ShellClasses.Contains(new string(buffer, 0, length));
        }

        public static string GetTitle(IntPtr hwnd)
        {
            var length = GetWindowTextLengthW(hwnd);
            if (length <= 0)
                return string.Empty;
            var buffer = new char[length + 1];
            return new string(buffer, 0, GetWindowTextW(hwnd, buffer, buffer.Length)).Trim();
        }

        /// <summary>Full path of a process's executable; null when the process cannot be queried (e.g. protected or gone).</summary>
        public static string? GetProcessPath(int processId)
        {
            var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
                return null;
            try
            {
                var buffer = new char[1024];
                var size = buffer.Length;
                return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
