using CommunityToolkit.Mvvm.ComponentModel;

namespace SimSwitch.App.ViewModels;

/// <summary>
/// A process selectable in the Include/Exclude picker.
/// </summary>
public partial class SelectableProcess : ObservableObject
{
    public string Name { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The initial selection is written to the field directly, so constructing an item raises no
    /// PropertyChanged.
    /// </summary>
    public SelectableProcess(string name, bool isSelected = false)
    {
        Name = name;
        _isSelected = isSelected;
    }
}
