using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Watches running processes for the profiles' game triggers.</summary>
public interface IGameDetectionService : IDisposable
{
    /// <summary>Raised with the profile whose game started.</summary>
    event Action<Profile>? GameDetected;
    bool IsRunning { get; }
    void Start();
    void Stop();
}
