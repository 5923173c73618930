namespace SimSwitch.Core.Models;

/// <summary>Outcome of a whole profile switch, with each step it ran.</summary>
public class SwitchResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<SwitchStepResult> Steps { get; set; } = new();
    public TimeSpan TotalDuration { get; set; }
}
