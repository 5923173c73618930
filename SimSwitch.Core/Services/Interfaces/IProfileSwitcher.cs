using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Applies a profile step by step.</summary>
public interface IProfileSwitcher
{
    bool IsSwitchInProgress { get; }
    /// <summary>Id of the profile being switched to, or null when no switch runs.</summary>
    Guid? CurrentTargetProfileId { get; }
    Task<SwitchResult> SwitchToProfileAsync(
        Profile profile,
        IProgress<SwitchStepResult>? progress = null,
        CancellationToken cancellationToken = default);
}
