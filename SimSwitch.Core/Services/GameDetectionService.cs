using Serilog;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.Core.Services;

/// <summary>
/// Monitors running processes and fires an event when a game trigger is detected.
/// Polls every 3 seconds using Process.GetProcesses() and compares against
/// configured GameTriggerConfig rules on profiles.
/// </summary>
public class GameDetectionService : IGameDetectionService
{
    private readonly ILogger _logger = Log.ForContext<GameDetectionService>();
    private readonly IProfileService _profileService;
    private readonly IProfileSwitcher _profileSwitcher;
    private CancellationTokenSource? _cts;
    private Task? _pollingTask;
    private Guid? _lastTriggeredProfileId;
    private const int PollIntervalMs = 3000;

    // Minimum process name length to use prefix matching (avoids false positives from very short names)
    private const int MinPrefixTriggerLength = 3;

    public event Action<Profile>? GameDetected;

    public bool IsRunning => _cts is { IsCancellationRequested: false };

    public GameDetectionService(IProfileService profileService, IProfileSwitcher profileSwitcher)
    {
        _profileService = profileService;
        _profileSwitcher = profileSwitcher;
    }

    public void Start()
    {
        if (IsRunning) return;

        // A new token source on each start. Stop disposes the old one, so Start can run again
        // after Stop.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        _pollingTask = Task.Run(async () =>
        {
            _logger.Information("Game detection service started (polling every {Interval}ms)", PollIntervalMs);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    PollForGames();
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Error in game detection poll");
                }

                try
                {
                    // Cancellation during the delay ends the loop right away instead of after the
                    // next poll.
                    await Task.Delay(PollIntervalMs, ct);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }

            _logger.Information("Game detection service stopped");
        }, ct);
    }

    public void Stop()
    {
        if (_cts is not null)
        {
            _cts.Cancel();
            // Waits at most 2s for the loop to exit. Errors from the task are swallowed so Stop
            // never throws.
            try { _pollingTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            _cts.Dispose();
            _cts = null;
            _pollingTask = null;
        }
    }

    public void Dispose() => Stop();

    private void PollForGames()
    {
        // Skip if a profile switch is already in progress
        if (_profileSwitcher.IsSwitchInProgress)
            return;

        var profiles = _profileService.GetAllProfiles();
        // A pending switch target counts as the active profile. This stops a game from
        // re-triggering the profile already being switched to.
        var currentActiveId = _profileSwitcher.CurrentTargetProfileId ?? _profileService.GetActiveProfile()?.Id;

        // Enumerate running process names (case-insensitive set)
        HashSet<string> runningProcesses;
        try
        {
            var processes = System.Diagnostics.Process.GetProcesses();
            try
            {
                runningProcesses = new HashSet<string>(
                    processes.Select(p => { try { return p.ProcessName; } catch { return null!; } })
                             .Where(n => n is not null),
                    StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                // Each Process holds a handle, so all of them are disposed even if building the
                // set throws.
                foreach (var p in processes) p.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to enumerate processes");
            return;
        }

        // Clear last triggered if that profile's game has closed
        if (_lastTriggeredProfileId.HasValue)
        {
            var lastId = _lastTriggeredProfileId.Value;
            var lastProfile = profiles.FirstOrDefault(p => p.Id == lastId);
            // Reset once none of the profile's triggers are running or the profile is gone. The
            // same game starting again can then fire once more.
            if (lastProfile is null || FindRunningTrigger(lastProfile, runningProcesses) is null)
            {
                _lastTriggeredProfileId = null;
            }
        }

        // Look for a matching profile
        Profile? matchedProfile = null;
        string? matchedProcess = null;

        foreach (var profile in profiles)
        {
            if (profile.GameTriggers.Count == 0)
                continue;

            // Skip if this is already the active profile
            if (currentActiveId.HasValue && profile.Id == currentActiveId.Value)
                continue;

            var trigger = FindRunningTrigger(profile, runningProcesses);
            if (trigger is not null)
            {
                // When two profiles match, no event fires for this poll and the last-triggered id
                // stays unchanged.
                if (matchedProfile is not null)
                {
                    // Multiple profiles claim the same game — skip to avoid ambiguous triggers
                    _logger.Warning(
                        "Game process '{Process}' matches multiple profiles: '{Profile1}' and '{Profile2}'. Skipping auto-switch.",
                        trigger, matchedProfile.Name, profile.Name);
                    return;
                }
                matchedProfile = profile;
                matchedProcess = trigger;
            }
        }

        if (matchedProfile is null)
            return;

        // Don't re-fire for the same profile until the game closes and reopens
        if (_lastTriggeredProfileId.HasValue && matchedProfile.Id == _lastTriggeredProfileId.Value)
            return;

        // Set before the event is raised, so a handler that takes longer than a poll interval
        // cannot cause a second fire.
        _lastTriggeredProfileId = matchedProfile.Id;

        _logger.Information(
            "Game detected: '{Process}' → auto-switching to profile '{Profile}'",
            matchedProcess, matchedProfile.Name);

        GameDetected?.Invoke(matchedProfile);
    }

    /// <summary>
    /// Finds a trigger on the profile that matches a running process.
    /// Checks GameTriggerConfig.ProcessName with exact match first,
    /// then prefix match (for renamed game exes), then falls back to
    /// WindowResizeRules.ResolvedProcessName for backwards compat.
    /// </summary>
    private static string? FindRunningTrigger(Profile profile, HashSet<string> runningProcesses)
    {
        foreach (var trigger in profile.GameTriggers)
        {
            if (string.IsNullOrEmpty(trigger.ProcessName))
                continue;

            // Exact match (fast path)
            if (runningProcesses.Contains(trigger.ProcessName))
                return trigger.ProcessName;

            // Prefix match — handles game exe renames
            // e.g. "AssettoCorsaEvo" matches "AssettoCorsaEvoDedicated"
            // Only for triggers with a reasonable name length to avoid false positives
            if (trigger.ProcessName.Length >= MinPrefixTriggerLength)
            {
                // Requires a strictly longer name, so an exact match is only ever handled by the
                // fast path. Example: "ACE" matches "ACEServer" but not "ACE". Set order decides
                // which of several matching names is returned.
                var prefixMatch = runningProcesses
                    .FirstOrDefault(p => p.StartsWith(trigger.ProcessName, StringComparison.OrdinalIgnoreCase)
                                      && p.Length > trigger.ProcessName.Length);
                if (prefixMatch is not null)
                    return prefixMatch;
            }
        }

        // Fall back to WindowResizeRules.ResolvedProcessName for backwards compat
        foreach (var rule in profile.WindowResizeRules)
        {
            // Legacy rules are checked only by exact name. No prefix matching is done for them.
            if (!string.IsNullOrEmpty(rule.ResolvedProcessName) &&
                runningProcesses.Contains(rule.ResolvedProcessName))
            {
                return rule.ResolvedProcessName;
            }
        }

        return null;
    }
}
