using System.Diagnostics;
using Serilog;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.Core.Services;

/// <summary>
/// Finds, closes and launches processes through <see cref="Process"/>.
/// </summary>
public class ProcessService : IProcessService
{
    private readonly ILogger _logger = Log.ForContext<ProcessService>();

    /// <summary>How long a closed process is given to exit before the kill counts as failed.</summary>
    private static readonly TimeSpan KillWaitTimeout = TimeSpan.FromSeconds(5);

    public List<string> GetRunningProcessNames()
    {
        var processes = Process.GetProcesses();
        try
        {
            return processes
                .Select(p => { try { return p.ProcessName; } catch { return null; } })
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            foreach (var p in processes) p.Dispose();
        }
    }

    public bool IsProcessRunning(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// Kills every process with the config's name and waits for each to exit. True when none is
    /// left running, including when none ran.
    /// </summary>
    public bool KillProcess(ProcessKillConfig config)
    {
        var processes = Process.GetProcessesByName(config.ProcessName);
        var allClosed = true;
        foreach (var process in processes)
        {
            using (process)
            {
                try
                {
                    process.Kill();
                    if (!process.WaitForExit(KillWaitTimeout))
                    {
                        _logger.Warning("{Name} (pid {Pid}) did not exit after being killed", config.ProcessName, process.Id);
                        allClosed = false;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process exited before it could be killed.
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Could not kill {Name} (pid {Pid})", config.ProcessName, process.Id);
                    allClosed = false;
                }
            }
        }

        _logger.Information("Kill {Name}: {Count} process(es), all closed: {Closed}", config.ProcessName, processes.Length, allClosed);
        return allClosed;
    }

    /// <summary>
    /// Waits <see cref="AppLaunchConfig.DelayMs"/>, then starts the app with its arguments, and
    /// its <see cref="AppLaunchConfig.BrowserUrl"/> last when set (a running browser opens it in a
    /// tab). With <see cref="AppLaunchConfig.WaitForExit"/> it returns after the app exits.
    /// Null when the app could not start.
    /// </summary>
    public async Task<Process?> LaunchApplicationWithProcessAsync(AppLaunchConfig app, CancellationToken cancellationToken)
    {
        if (app.DelayMs > 0)
            await Task.Delay(app.DelayMs, cancellationToken);

        var arguments = string.Join(" ", new[]
        {
            app.Arguments,
            string.IsNullOrWhiteSpace(app.BrowserUrl) ? null : $"\"{app.BrowserUrl}\""
        }.Where(a => !string.IsNullOrWhiteSpace(a)));

        var startInfo = new ProcessStartInfo(app.ExecutablePath, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(app.ExecutablePath) ?? string.Empty
        };

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Could not launch {Name} ({Path})", app.DisplayName, app.ExecutablePath);
            return null;
        }

        if (process == null)
        {
            _logger.Warning("Launching {Name} started no new process", app.DisplayName);
            return null;
        }

        _logger.Information("Launched {Name} (pid {Pid})", app.DisplayName, process.Id);
        if (app.WaitForExit)
            await process.WaitForExitAsync(cancellationToken);
        return process;
    }
}
