/*
 * Holds one editable window-resize rule for data binding and converts it to and from
 * WindowResizeConfig. FromConfig raises a private loading flag while copying saved values, so the
 * change handlers below neither clear the saved resolved name nor overwrite the saved size with
 * preset dimensions. Outside loading, editing the process name or executable path clears
 * ResolvedProcessName, and picking a non-Custom preset copies that preset's width and height.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimSwitch.Core.Models;

namespace SimSwitch.App.ViewModels;

public partial class WindowResizeRuleItem : ObservableObject
{
    [ObservableProperty]
    private string _processName = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string? _executablePath;

    /// <summary>
    /// Plain property with no change notification; it is reset to null whenever ProcessName or
    /// ExecutablePath is edited outside loading.
    /// </summary>
    public string? ResolvedProcessName { get; set; }

    [ObservableProperty]
    private int _width = 5760;

    [ObservableProperty]
    private int _height = 1080;

    [ObservableProperty]
    private int _x;

    [ObservableProperty]
    private int _y;

    [ObservableProperty]
    private bool _removeBorders = true;

    [ObservableProperty]
    private WindowResizePreset _selectedPreset;

    [ObservableProperty]
    private int _startupDelaySeconds;

    [ObservableProperty]
    private bool _enableReapply = true;

    [ObservableProperty]
    private int _reapplyIntervalMs = 1000;

    [ObservableProperty]
    private bool _isCustom;

    /// <summary>
    /// True only inside FromConfig; while set, all three change handlers skip their side effects.
    /// </summary>
    private bool _loading;

    public WindowResizeRuleItem()
    {
        // Setting the field directly skips OnSelectedPresetChanged, so Width and Height keep their
        // 5760 by 1080 initializers.
        _selectedPreset = WindowResizePreset.All[0]; // Default to first preset
    }

    public WindowResizeConfig ToConfig()
    {
        return new WindowResizeConfig
        {
            ProcessName = ProcessName,
            DisplayName = DisplayName,
            ExecutablePath = ExecutablePath,
            ResolvedProcessName = ResolvedProcessName,
            Width = Width,
            Height = Height,
            X = X,
            Y = Y,
            RemoveBorders = RemoveBorders,
            PresetName = SelectedPreset?.Name ?? "Custom",
            StartupDelaySeconds = StartupDelaySeconds,
            EnableReapply = EnableReapply,
            ReapplyIntervalMs = ReapplyIntervalMs
        };
    }

    public static WindowResizeRuleItem FromConfig(WindowResizeConfig config)
    {
        var item = new WindowResizeRuleItem { _loading = true };
        try
        {
            item.ProcessName = config.ProcessName;
            item.DisplayName = config.DisplayName;
            item.ExecutablePath = config.ExecutablePath;
            item.ResolvedProcessName = config.ResolvedProcessName;
            item.Width = config.Width;
            item.Height = config.Height;
            item.X = config.X;
            item.Y = config.Y;
            item.RemoveBorders = config.RemoveBorders;
            item.StartupDelaySeconds = config.StartupDelaySeconds;
            item.EnableReapply = config.EnableReapply;
            item.ReapplyIntervalMs = config.ReapplyIntervalMs;

            // An unknown or missing preset name falls back to the last entry of
            // WindowResizePreset.All.
            item.SelectedPreset = WindowResizePreset.All
                .FirstOrDefault(p => p.Name == config.PresetName)
                ?? WindowResizePreset.All.Last();

            // Set directly because the preset handler is suppressed during loading.
            item.IsCustom = config.PresetName == "Custom";
        }
        finally
        {
            // Runs even if a setter throws, so the item never stays in loading mode.
            item._loading = false;
        }

        return item;
    }

    partial void OnProcessNameChanged(string value)
    {
        if (!_loading)
            ResolvedProcessName = null;
    }

    partial void OnExecutablePathChanged(string? value)
    {
        if (!_loading)
            ResolvedProcessName = null;
    }

    partial void OnSelectedPresetChanged(WindowResizePreset value)
    {
        if (_loading) return;
        if (value == null) return;

        // Custom keeps the current Width and Height so the user can edit them.
        if (value.Name == "Custom")
        {
            IsCustom = true;
            return;
        }

        IsCustom = false;
        Width = value.Width;
        Height = value.Height;
    }
}
