using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Lists playback devices and chooses the default one.</summary>
public interface IAudioService
{
    List<AudioDeviceInfo> GetPlaybackDevices();
    AudioDeviceInfo? GetCurrentDefault();
    bool SetDefaultDevice(string deviceId);
}
