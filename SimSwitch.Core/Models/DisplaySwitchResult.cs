namespace SimSwitch.Core.Models;

/// <summary>Outcome of applying a display layout.</summary>
public class DisplaySwitchResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>The driver is in a state the program cannot recover from by itself.</summary>
    public bool RequiresManualIntervention { get; set; }
    /// <summary>Grid topologies read back after the apply, to be stored in the profile.</summary>
    public string? UpdatedGridTopologies { get; set; }
}
