using System.Diagnostics;
using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Finds, closes and launches processes.</summary>
public interface IProcessService
{
    List<string> GetRunningProcessNames();
    /// <summary>True when a process with this name (no extension) runs.</summary>
    bool IsProcessRunning(string processName);
    bool KillProcess(ProcessKillConfig config);
    /// <summary>Launches the app; null when it could not start. The caller disposes the process.</summary>
    Task<Process?> LaunchApplicationWithProcessAsync(AppLaunchConfig app, CancellationToken cancellationToken);
}
