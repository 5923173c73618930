using System.Text.Json.Serialization;

namespace SimSwitch.Core.Models;

/// <summary>
/// One switchable setup: the display layout, audio device, power plan, USB devices, apps to close
/// and launch, and window sizes that are applied together. Stored as one JSON file per profile.
/// </summary>
public class Profile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DisplayConfiguration? DisplayConfig { get; set; }
    /// <summary>Time given to the monitors after a display change before the next step runs.</summary>
    public int DisplaySettleDelayMs { get; set; } = 500;
    public string? AudioDeviceId { get; set; }
    public string? AudioDeviceName { get; set; }
    public Guid? PowerPlanGuid { get; set; }
    public string? PowerPlanName { get; set; }
    public List<AppLaunchConfig> AppsToLaunch { get; set; } = new();
    public List<ProcessKillConfig> AppsToKill { get; set; } = new();
    public List<UsbDeviceConfig> DevicesToDisable { get; set; } = new();
    public List<UsbDeviceConfig> DevicesToEnable { get; set; } = new();
    public List<WindowResizeConfig> WindowResizeRules { get; set; } = new();
    public List<GameTriggerConfig> GameTriggers { get; set; } = new();
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? IconName { get; set; }
    public bool IsDefault { get; set; }
    public bool ShowOnWidget { get; set; }
    /// <summary>Hotkey text such as "Ctrl+Alt+1", or null for none.</summary>
    public string? GlobalHotkey { get; set; }

    /// <summary>Run-time flag for the dashboard: this is the profile applied last.</summary>
    [JsonIgnore]
    public bool IsActive { get; set; }

    /// <summary>Run-time flag for the dashboard: this profile is applied when the program starts.</summary>
    [JsonIgnore]
    public bool IsStartupProfile { get; set; }
}
