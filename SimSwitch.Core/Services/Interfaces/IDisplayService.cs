using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Captures and applies display layouts.</summary>
public interface IDisplayService
{
    /// <summary>True while another display call holds the display gate.</summary>
    bool IsDisplayOperationInProgress { get; }
    DisplayConfiguration CaptureCurrentState();
    List<MonitorInfo> GetCurrentMonitors();
    DisplaySwitchResult ApplyState(DisplayConfiguration snapshot, int settleDelayMs = 500);
    List<string> GetConnectedDisplayNames();
}
