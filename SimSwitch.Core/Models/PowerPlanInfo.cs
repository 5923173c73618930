namespace SimSwitch.Core.Models;

/// <summary>A Windows power plan.</summary>
public class PowerPlanInfo
{
    public Guid Guid { get; set; }
    public string Name { get; set; } = string.Empty;
}
