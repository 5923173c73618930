using CommunityToolkit.Mvvm.ComponentModel;

namespace SimSwitch.App.ViewModels;

/// <summary>
/// A monitor row in the resize rule's monitor picker. Only IsSelected changes after
/// construction; the picker's confirm step sizes the rule to the selected monitors.
/// </summary>
public partial class MonitorSelectItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string FriendlyName { get; init; } = string.Empty;
    public int ResolutionWidth { get; init; }
    public int ResolutionHeight { get; init; }
    public int PositionX { get; init; }
    public int PositionY { get; init; }
    public bool IsPrimary { get; init; }
}
