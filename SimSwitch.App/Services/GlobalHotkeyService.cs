using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SimSwitch.App.ViewModels;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.App.Services;

/// <summary>
/// Registers each profile's system-wide hotkey on the main window and switches to that profile
/// when it is pressed. Hotkey text looks like "Ctrl+Alt+F1".
/// </summary>
public class GlobalHotkeyService
{
    private static readonly ILogger Logger = Log.ForContext<GlobalHotkeyService>();

    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000;

    private readonly Dictionary<int, Guid> _profileByHotkeyId = new();
    private HwndSource? _source;
    private IntPtr _hwnd;

    /// <summary>Attaches to <paramref name="window"/>'s HWND, which receives WM_HOTKEY.</summary>
    public void Initialize(Window window)
    {
        if (_source != null) return;
        _hwnd = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>
    /// Replaces the registered hotkeys with those of <paramref name="profiles"/>. Returns the hotkey
    /// texts that could not be parsed or registered (e.g. already taken by another program).
    /// </summary>
    public IReadOnlyList<string> RegisterProfileHotkeys(IEnumerable<Profile> profiles)
    {
        UnregisterAll();
        var failed = new List<string>();
        var nextId = 1;

        foreach (var profile in profiles)
        {
            var text = profile.GlobalHotkey;
            if (string.IsNullOrWhiteSpace(text)) continue;

            if (_hwnd == IntPtr.Zero || !TryParseHotkey(text, out var mods, out var vk))
            {
                failed.Add(text);
                continue;
            }

            var id = nextId++;
            if (RegisterHotKey(_hwnd, id, mods | ModNoRepeat, vk))
            {
                _profileByHotkeyId[id] = profile.Id;
                Logger.Information("Registered hotkey {Hotkey} for profile '{Name}'", text, profile.Name);
            }
            else
            {
                Logger.Warning("Could not register hotkey {Hotkey} for profile '{Name}' (error {Error})",
                    text, profile.Name, Marshal.GetLastWin32Error());
                failed.Add(text);
            }
        }

        return failed;
    }

    /// <summary>Unregisters every hotkey and detaches from the window.</summary>
    public void Shutdown()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
        _source = null;
        _hwnd = IntPtr.Zero;
    }

    /// <summary>Formats a combination as "Ctrl+Alt+Shift+Win+Key"; digits are written as "0".."9".</summary>
    public static string FormatHotkey(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key is >= Key.D0 and <= Key.D9 ? (key - Key.D0).ToString() : key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Parses text written by <see cref="FormatHotkey"/> into RegisterHotKey modifiers (MOD_*) and
    /// a virtual key. Requires Ctrl, Alt or Win plus one non-modifier key.
    /// </summary>
    public static bool TryParseHotkey(string text, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        for (var i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= ModControl; break;
                case "alt": modifiers |= ModAlt; break;
                case "shift": modifiers |= ModShift; break;
                case "win" or "windows": modifiers |= ModWin; break;
                default: return false;
            }
        }

        // Shift alone would swallow ordinary typing system-wide, as the recorder also refuses.
        if ((modifiers & (ModControl | ModAlt | ModWin)) == 0) return false;

        var keyText = parts[^1];
        Key key;
        if (keyText.Length == 1 && char.IsAsciiDigit(keyText[0]))
            key = Key.D0 + (keyText[0] - '0');
        else if (keyText.Length == 0 || keyText.All(char.IsAsciiDigit) ||
                 !Enum.TryParse(keyText, ignoreCase: true, out key) || !Enum.IsDefined(key))
            return false;

        if (key is Key.None or Key.System or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return false;

        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk <= 0) return false;
        virtualKey = (uint)vk;
        return true;
    }

    private void UnregisterAll()
    {
        foreach (var id in _profileByHotkeyId.Keys)
            UnregisterHotKey(_hwnd, id);
        _profileByHotkeyId.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && _profileByHotkeyId.TryGetValue(wParam.ToInt32(), out var profileId))
        {
            handled = true;
            // While the editor records a hotkey, a press of a registered one is not a switch request.
            if (App.Services.GetRequiredService<DashboardViewModel>().EditorViewModel is { IsRecordingHotkey: true })
                return IntPtr.Zero;
            _ = SwitchToProfileAsync(profileId);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Switches through the dashboard, like the tray menu. Services are resolved at press time
    /// because DashboardViewModel depends on services that would otherwise form a DI cycle.
    /// </summary>
    private static async Task SwitchToProfileAsync(Guid profileId)
    {
        try
        {
            // Re-read by id so a renamed or edited profile is switched with its saved settings.
            var profile = App.Services.GetRequiredService<IProfileService>().GetProfile(profileId);
            if (profile == null)
            {
                Logger.Warning("Hotkey pressed for missing profile {Id}", profileId);
                return;
            }

            Logger.Information("Hotkey switch to profile '{Name}'", profile.Name);
            await App.Services.GetRequiredService<DashboardViewModel>().RequestSwitchAsync(profile);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Hotkey switch to profile {Id} failed", profileId);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
