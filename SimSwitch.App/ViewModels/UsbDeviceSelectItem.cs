/*
 * Wraps a USB device as a selectable list item whose selection starts from the passed flag, while
 * StatusText always reflects the device's own IsEnabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimSwitch.Core.Models;

namespace SimSwitch.App.ViewModels;

public partial class UsbDeviceSelectItem : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public UsbDeviceInfo Device { get; }

    public string StatusText => Device.IsEnabled ? "Enabled" : "Disabled";

    public UsbDeviceSelectItem(UsbDeviceInfo device, bool isEnabled)
    {
        Device = device;
        _isSelected = isEnabled;
    }
}
