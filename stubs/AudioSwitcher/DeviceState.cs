// Stand-in for the DeviceState enum of the AudioSwitcher.AudioApi NuGet package (not served here), used to
// filter the simulated audio endpoints in CoreAudioController.cs.
namespace AudioSwitcher.AudioApi;

/// <summary>States of an audio endpoint; combine flags to match several.</summary>
[Flags]
public enum DeviceState
{
    /// <summary>Present and enabled.</summary>
    Active = 0x1,
    /// <summary>Turned off by the user.</summary>
    Disabled = 0x2,
    /// <summary>Hardware removed.</summary>
    NotPresent = 0x4,
    /// <summary>Jack has nothing plugged in.</summary>
    Unplugged = 0x8,
}
