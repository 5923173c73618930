using System.Buffers.Binary;

namespace SimSwitch.Display.NvApi;

/// <summary>
/// Display rotation inside a grid (NV_ROTATE). The member names are persisted in profiles, so
/// they must not be renamed.
/// </summary>
public enum NvRotation : uint
{
    Degree0 = 0,
    Degree90 = 1,
    Degree180 = 2,
    Degree270 = 3
}

/// <summary>Flags for NvAPI_Mosaic_SetDisplayGrids (NV_MOSAIC_SETDISPLAYTOPO_FLAG_*).</summary>
[Flags]
internal enum NvMosaicSetDisplayTopoFlag : uint
{
    NoFlag = 0,

    /// <summary>Do not fail when no GPU configuration works with all of the grids.</summary>
    AllowInvalid = 1u << 3
}

/// <summary>
/// Per-display mode of a grid: NV_MOSAIC_DISPLAY_SETTING_V1, the version that
/// NV_MOSAIC_GRID_TOPO_V2 embeds.
/// </summary>
public struct NvMosaicDisplaySetting
{
    /// <summary>Native size: five NvU32 (version, width, height, bpp, freq).</summary>
    internal const int Size = 20;

    /// <summary>NVAPI_MOSAIC_DISPLAY_SETTING_VER1 = MAKE_NVAPI_VERSION(NV_MOSAIC_DISPLAY_SETTING_V1, 1).</summary>
    internal const uint Version = Size | (1u << 16);

    public uint Width;
    public uint Height;
    public uint BitsPerPixel;
    public uint Frequency;

    internal readonly void WriteTo(Span<byte> native)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(native, Version);
        BinaryPrimitives.WriteUInt32LittleEndian(native[4..], Width);
        BinaryPrimitives.WriteUInt32LittleEndian(native[8..], Height);
        BinaryPrimitives.WriteUInt32LittleEndian(native[12..], BitsPerPixel);
        BinaryPrimitives.WriteUInt32LittleEndian(native[16..], Frequency);
    }

    internal static NvMosaicDisplaySetting ReadFrom(ReadOnlySpan<byte> native) => new()
    {
        Width = BinaryPrimitives.ReadUInt32LittleEndian(native[4..]),
        Height = BinaryPrimitives.ReadUInt32LittleEndian(native[8..]),
        BitsPerPixel = BinaryPrimitives.ReadUInt32LittleEndian(native[12..]),
        Frequency = BinaryPrimitives.ReadUInt32LittleEndian(native[16..])
    };
}

/// <summary>One cell of a grid (NV_MOSAIC_GRID_TOPO_DISPLAY_V2).</summary>
public struct NvMosaicGridTopoDisplayV2
{
    /// <summary>Native size: seven 32-bit fields.</summary>
    internal const int Size = 28;

    /// <summary>
    /// MAKE_NVAPI_VERSION(NV_MOSAIC_GRID_TOPO_DISPLAY_V2, 2). The header defines no macro for this
    /// struct, so the usual size-and-version scheme is applied to it.
    /// </summary>
    internal const uint Version = Size | (2u << 16);

    public uint DisplayId { get; set; }

    /// <summary>Pixels of overlap with the neighbour (negative for a gap).</summary>
    public int OverlapX { get; set; }

    /// <summary>Pixels of overlap with the neighbour (negative for a gap).</summary>
    public int OverlapY { get; set; }

    public NvRotation Rotation { get; set; }

    /// <summary>Reserved by the driver; zero.</summary>
    public uint CloneGroup { get; set; }

    /// <summary>NV_PIXEL_SHIFT_TYPE, kept so a grid read from the driver is written back unchanged.</summary>
    internal uint PixelShiftType { get; set; }

    public static NvMosaicGridTopoDisplayV2 Create(uint displayId, int overlapX, int overlapY, NvRotation rotation, uint cloneGroup) => new()
    {
        DisplayId = displayId,
        OverlapX = overlapX,
        OverlapY = overlapY,
        Rotation = rotation,
        CloneGroup = cloneGroup
    };

    internal readonly void WriteTo(Span<byte> native)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(native, Version);
        BinaryPrimitives.WriteUInt32LittleEndian(native[4..], DisplayId);
        BinaryPrimitives.WriteInt32LittleEndian(native[8..], OverlapX);
        BinaryPrimitives.WriteInt32LittleEndian(native[12..], OverlapY);
        BinaryPrimitives.WriteUInt32LittleEndian(native[16..], (uint)Rotation);
        BinaryPrimitives.WriteUInt32LittleEndian(native[20..], CloneGroup);
        BinaryPrimitives.WriteUInt32LittleEndian(native[24..], PixelShiftType);
    }

    internal static NvMosaicGridTopoDisplayV2 ReadFrom(ReadOnlySpan<byte> native) => new()
    {
        DisplayId = BinaryPrimitives.ReadUInt32LittleEndian(native[4..]),
        OverlapX = BinaryPrimitives.ReadInt32LittleEndian(native[8..]),
        OverlapY = BinaryPrimitives.ReadInt32LittleEndian(native[12..]),
        Rotation = (NvRotation)BinaryPrimitives.ReadUInt32LittleEndian(native[16..]),
        CloneGroup = BinaryPrimitives.ReadUInt32LittleEndian(native[20..]),
        PixelShiftType = BinaryPrimitives.ReadUInt32LittleEndian(native[24..])
    };
}

/// <summary>
/// One display grid (NV_MOSAIC_GRID_TOPO_V2): a Surround/Mosaic grid, or a single display as 1x1.
/// Native layout: version, rows, columns, displayCount, one word of bit flags, 64 cells, then the
/// display settings.
/// </summary>
public struct NvMosaicGridTopoV2
{
    /// <summary>NV_MOSAIC_MAX_DISPLAYS.</summary>
    internal const int MaxDisplays = 64;

    private const int DisplaysOffset = 20;
    private const int SettingsOffset = DisplaysOffset + MaxDisplays * NvMosaicGridTopoDisplayV2.Size;

    /// <summary>Native size: 1832 bytes.</summary>
    internal const int Size = SettingsOffset + NvMosaicDisplaySetting.Size;

    /// <summary>NV_MOSAIC_GRID_TOPO_VER2 = MAKE_NVAPI_VERSION(NV_MOSAIC_GRID_TOPO_V2, 2).</summary>
    internal const uint Version = Size | (2u << 16);

    // Bit positions in the flag word, in header order; bits 6-31 are reserved and sent as zero.
    private const int ApplyWithBezelCorrectBit = 0;
    private const int ImmersiveGamingBit = 1;
    private const int BaseMosaicBit = 2;
    private const int DriverReloadAllowedBit = 3;
    private const int AcceleratePrimaryDisplayBit = 4;
    private const int PixelShiftBit = 5;
    private const uint DefinedFlagsMask = (1u << 6) - 1;

    private uint _flags;

    /// <summary>Per-display mode. A field, so callers can set its members in place.</summary>
    public NvMosaicDisplaySetting DisplaySettings;

    public uint Rows { get; set; }
    public uint Columns { get; set; }

    /// <summary>Number of valid entries in <see cref="Displays"/>.</summary>
    public uint DisplayCount { get; set; }

    /// <summary>The 64 cells, ordered [(row * columns) + column].</summary>
    public NvMosaicGridTopoDisplayV2[] Displays { get; set; }

    public bool ApplyWithBezelCorrectedResolution { readonly get => GetFlag(ApplyWithBezelCorrectBit); set => SetFlag(ApplyWithBezelCorrectBit, value); }
    public bool ImmersiveGaming { readonly get => GetFlag(ImmersiveGamingBit); set => SetFlag(ImmersiveGamingBit, value); }
    public bool BaseMosaicPanoramic { readonly get => GetFlag(BaseMosaicBit); set => SetFlag(BaseMosaicBit, value); }
    public bool DriverReloadAllowed { readonly get => GetFlag(DriverReloadAllowedBit); set => SetFlag(DriverReloadAllowedBit, value); }
    public bool AcceleratePrimaryDisplay { readonly get => GetFlag(AcceleratePrimaryDisplayBit); set => SetFlag(AcceleratePrimaryDisplayBit, value); }
    public bool PixelShift { readonly get => GetFlag(PixelShiftBit); set => SetFlag(PixelShiftBit, value); }

    /// <summary>An empty grid with its own, newly allocated array of 64 cells.</summary>
    public static NvMosaicGridTopoV2 Create() => new() { Displays = new NvMosaicGridTopoDisplayV2[MaxDisplays] };

    private readonly bool GetFlag(int bit) => (_flags & (1u << bit)) != 0;

    private void SetFlag(int bit, bool value) => _flags = value ? _flags | (1u << bit) : _flags & ~(1u << bit);

    /// <summary>Writes the native form, with the version fields set, into <see cref="Size"/> bytes.</summary>
    internal readonly void WriteTo(Span<byte> native)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(native, Version);
        BinaryPrimitives.WriteUInt32LittleEndian(native[4..], Rows);
        BinaryPrimitives.WriteUInt32LittleEndian(native[8..], Columns);
        BinaryPrimitives.WriteUInt32LittleEndian(native[12..], DisplayCount);
        BinaryPrimitives.WriteUInt32LittleEndian(native[16..], _flags & DefinedFlagsMask);
        for (var i = 0; i < MaxDisplays; i++)
        {
            // Unused cells still carry their struct version.
            var display = Displays is not null && i < Displays.Length ? Displays[i] : default;
            display.WriteTo(native.Slice(DisplaysOffset + i * NvMosaicGridTopoDisplayV2.Size, NvMosaicGridTopoDisplayV2.Size));
        }

        DisplaySettings.WriteTo(native.Slice(SettingsOffset, NvMosaicDisplaySetting.Size));
    }

    internal static NvMosaicGridTopoV2 ReadFrom(ReadOnlySpan<byte> native)
    {
        var grid = Create();
        grid.Rows = BinaryPrimitives.ReadUInt32LittleEndian(native[4..]);
        grid.Columns = BinaryPrimitives.ReadUInt32LittleEndian(native[8..]);
        grid.DisplayCount = BinaryPrimitives.ReadUInt32LittleEndian(native[12..]);
        grid._flags = BinaryPrimitives.ReadUInt32LittleEndian(native[16..]);
        for (var i = 0; i < MaxDisplays; i++)
        {
            grid.Displays[i] = NvMosaicGridTopoDisplayV2.ReadFrom(
                native.Slice(DisplaysOffset + i * NvMosaicGridTopoDisplayV2.Size, NvMosaicGridTopoDisplayV2.Size));
        }

        grid.DisplaySettings = NvMosaicDisplaySetting.ReadFrom(native.Slice(SettingsOffset, NvMosaicDisplaySetting.Size));
        return grid;
    }
}
