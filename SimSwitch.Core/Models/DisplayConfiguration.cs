namespace SimSwitch.Core.Models;

/// <summary>
/// A captured display layout: the NVIDIA Surround state and the Windows display paths.
/// </summary>
public class DisplayConfiguration
{
    public DateTime CapturedAt { get; set; }
    public bool IsMosaicEnabled { get; set; }
    public int MosaicRows { get; set; }
    public int MosaicColumns { get; set; }
    /// <summary>JSON array of the saved grid topologies.</summary>
    public string? SerializedGridTopologies { get; set; }
    /// <summary>Holds the GPU name reported when the layout was captured.</summary>
    public string? DriverVersion { get; set; }
    /// <summary>JSON array of the saved Windows display paths.</summary>
    public string? SerializedPathInfos { get; set; }
    public string? PrimaryDisplayDevicePath { get; set; }
    public List<MonitorInfo> Monitors { get; set; } = new();
    public string? Description { get; set; }
}
