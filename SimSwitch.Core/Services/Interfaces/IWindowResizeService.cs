using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Sizes and places the windows named by a profile's resize rules.</summary>
public interface IWindowResizeService
{
    /// <summary>Raised when a rule's window was found under another process, which the rule now names.</summary>
    event Action<WindowResizeConfig>? RuleProcessResolved;
    Task<bool> ApplyWindowResizeAsync(WindowResizeConfig rule, CancellationToken cancellationToken, bool skipDelay);
    Task ResizeNowAsync(List<WindowResizeConfig> rules);
    /// <summary>Applies the rules to their processes when they start later.</summary>
    void StartProcessWatcher(List<WindowResizeConfig> rules);
    void StopProcessWatcher();
}
