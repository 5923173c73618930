using System.Buffers.Binary;

namespace SimSwitch.Display.NvApi;

/// <summary>Opaque NVAPI handle of one physical GPU (NvPhysicalGpuHandle).</summary>
internal readonly record struct NvPhysicalGpuHandle(IntPtr Handle);

/// <summary>Connector kind reported with a display ID (NV_MONITOR_CONN_TYPE).</summary>
internal enum NvMonitorConnectorType
{
    Unknown = -1,
    Uninitialized = 0,
    Vga = 1,
    Component = 2,
    SVideo = 3,
    Hdmi = 4,
    Dvi = 5,
    Lvds = 6,
    DisplayPort = 7,
    Composite = 8
}

/// <summary>One display reported by NvAPI_GPU_GetConnectedDisplayIds (NV_GPU_DISPLAYIDS).</summary>
internal readonly struct NvGpuDisplayIds
{
    /// <summary>Native size: version, connectorType, displayId and one word of bit flags.</summary>
    internal const int Size = 16;

    /// <summary>NV_GPU_DISPLAYIDS_VER2 = MAKE_NVAPI_VERSION(NV_GPU_DISPLAYIDS, 3).</summary>
    internal const uint Version = Size | (3u << 16);

    // Bit positions in the flag word.
    private const int IsActiveBit = 2;
    private const int IsConnectedBit = 6;
    private const int IsPhysicallyConnectedBit = 17;

    private readonly uint _flags;

    private NvGpuDisplayIds(NvMonitorConnectorType connectorType, uint displayId, uint flags)
    {
        ConnectorType = connectorType;
        DisplayId = displayId;
        _flags = flags;
    }

    /// <summary>Reported by the driver as reserved; only logged.</summary>
    public NvMonitorConnectorType ConnectorType { get; }

    public uint DisplayId { get; }

    /// <summary>The display is being actively driven.</summary>
    public bool IsActive => (_flags & (1u << IsActiveBit)) != 0;

    public bool IsConnected => (_flags & (1u << IsConnectedBit)) != 0;

    /// <summary>A physical (not a forced or virtual) display; valid only when <see cref="IsConnected"/>.</summary>
    public bool IsPhysicallyConnected => (_flags & (1u << IsPhysicallyConnectedBit)) != 0;

    internal static NvGpuDisplayIds ReadFrom(ReadOnlySpan<byte> native) => new(
        (NvMonitorConnectorType)BinaryPrimitives.ReadInt32LittleEndian(native[4..]),
        BinaryPrimitives.ReadUInt32LittleEndian(native[8..]),
        BinaryPrimitives.ReadUInt32LittleEndian(native[12..]));
}

/// <summary>The complete EDID of a display, all blocks.</summary>
internal sealed record NvEdid(byte[] Data);

/// <summary>Thrown when an NVAPI function returns a status other than NVAPI_OK.</summary>
public sealed class NvApiException : Exception
{
    public NvApiException(string function, int status, string? description = null)
        : base(string.IsNullOrWhiteSpace(description)
            ? $"{function} failed with NVAPI status {status}"
            : $"{function} failed with NVAPI status {status} ({description})")
    {
        Function = function;
        Status = status;
    }

    /// <summary>Name of the NVAPI function that failed.</summary>
    public string Function { get; }

    /// <summary>The NvAPI_Status value.</summary>
    public int Status { get; }
}
