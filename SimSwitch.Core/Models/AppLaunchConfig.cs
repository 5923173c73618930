namespace SimSwitch.Core.Models;

/// <summary>An app a profile launches, and where its window goes.</summary>
public class AppLaunchConfig
{
    public string ExecutablePath { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Arguments { get; set; }
    /// <summary>Wait before the launch.</summary>
    public int DelayMs { get; set; }
    public bool WaitForExit { get; set; }
    /// <summary>A page handed to the browser named by <see cref="ExecutablePath"/>.</summary>
    public string? BrowserUrl { get; set; }
    /// <summary>Keep putting the window back in place for a while after the switch.</summary>
    public bool ContinuousReposition { get; set; }
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public int? WindowWidth { get; set; }
    public int? WindowHeight { get; set; }
    /// <summary>"Normal", "Maximized" or "Minimized".</summary>
    public string? WindowState { get; set; }

    /// <summary>True when a window position and size were saved for the app.</summary>
    public bool HasWindowPosition =>
        WindowX.HasValue && WindowY.HasValue && WindowWidth.HasValue && WindowHeight.HasValue;
}
