namespace SimSwitch.Core.Configuration;

/// <summary>The program's settings, stored in settings.json.</summary>
public class AppSettings
{
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool EnableGameDetection { get; set; }
    public bool EnableUsbManagement { get; set; }
    public bool ShowWidget { get; set; }
    /// <summary>Profile applied when the program starts, or null for none.</summary>
    public Guid? StartupProfileId { get; set; }
    /// <summary>Update version the user chose to skip.</summary>
    public string? DismissedUpdateVersion { get; set; }
    /// <summary>A Serilog level name; unset keeps the default.</summary>
    public string? LogLevel { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double WidgetX { get; set; } = 100;
    public double WidgetY { get; set; } = 100;
}
