namespace SimSwitch.Core.Models;

/// <summary>An installed app found on the machine.</summary>
public class InstalledAppInfo
{
    public string DisplayName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
}
