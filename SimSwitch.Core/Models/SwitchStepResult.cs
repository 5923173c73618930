namespace SimSwitch.Core.Models;

/// <summary>Outcome of one step of a profile switch.</summary>
public class SwitchStepResult
{
    public string StepName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }

    /// <summary>One line for the step list, e.g. "✓ Set audio: Speakers — OK (120ms)".</summary>
    public string SummaryText =>
        $"{(Success ? "✓" : "✗")} {StepName} — {Message}" +
        (Duration > TimeSpan.Zero ? $" ({(int)Duration.TotalMilliseconds}ms)" : string.Empty);
}
