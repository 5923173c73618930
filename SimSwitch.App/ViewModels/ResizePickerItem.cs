/*
 * Bindable picker entry where only the selection flag raises change notifications; the process
 * details are fixed when the item is created.
 */
namespace SimSwitch.App.ViewModels;

public partial class ResizePickerItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;

    public bool IsRunning { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string ProcessName { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the name fields, this has no empty-string default, so it stays null unless set.
    /// </summary>
    public string ExecutablePath { get; init; }
}
