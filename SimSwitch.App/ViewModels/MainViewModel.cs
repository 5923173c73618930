using CommunityToolkit.Mvvm.ComponentModel;

namespace SimSwitch.App.ViewModels;

/// <summary>
/// Main window view model: turns the nav index into the page view model that the window's
/// ContentControl shows (views are picked by DataTemplates in MainWindow.xaml).
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly DashboardViewModel _dashboard;
    private readonly SettingsViewModel _settings;
    private readonly LogViewerViewModel _logViewer;

    /// <summary>0 Dashboard, 1 Profiles (both the dashboard), 2 Settings, 3 Logs.</summary>
    [ObservableProperty]
    private int _selectedNavIndex;

    /// <summary>The view model of the page shown in the main window.</summary>
    [ObservableProperty]
    private object _currentPage;

    public MainViewModel(DashboardViewModel dashboard, SettingsViewModel settings, LogViewerViewModel logViewer)
    {
        _dashboard = dashboard;
        _settings = settings;
        _logViewer = logViewer;
        _currentPage = dashboard;
    }

    partial void OnSelectedNavIndexChanged(int value)
    {
        switch (value)
        {
            case 2:
                // Reloaded before the view binds, so Save never writes back a stale startup profile.
                _settings.Refresh();
                CurrentPage = _settings;
                break;
            case 3:
                _logViewer.Refresh();
                CurrentPage = _logViewer;
                break;
            default:
                CurrentPage = _dashboard;
                break;
        }
    }
}
