using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace SimSwitch.Display.NvApi;

/// <summary>
/// Binding to the NVIDIA driver's NVAPI (nvapi64.dll). Each function is resolved by its
/// interface id through nvapi_QueryInterface, and every call throws
/// <see cref="NvApiException"/> on a status other than NVAPI_OK.
/// </summary>
internal static class NvApiNative
{
    private const string Library = "nvapi64.dll";

    // Function ids, from nvapi_interface.h.
    private const uint IdInitialize = 0x0150E828;
    private const uint IdUnload = 0xD22BDD7E;
    private const uint IdGetErrorMessage = 0x6C2D048C;
    private const uint IdEnumPhysicalGpus = 0xE5AC921F;
    private const uint IdGpuGetFullName = 0xCEEE8E9F;
    private const uint IdGpuGetConnectedDisplayIds = 0x0078DBA2;
    private const uint IdGpuGetEdid = 0x37D32E69;
    private const uint IdMosaicEnableCurrentTopo = 0x5F1AA66C;
    private const uint IdMosaicSetDisplayGrids = 0x4D959A89;
    private const uint IdMosaicEnumDisplayGrids = 0xDF2887AF;

    // NvAPI_Status values.
    private const int StatusOk = 0;
    private const int StatusNoImplementation = -3;
    private const int StatusEndEnumeration = -7;

    /// <summary>NVAPI_MAX_PHYSICAL_GPUS.</summary>
    private const int MaxPhysicalGpus = 64;

    /// <summary>NVAPI_SHORT_STRING_MAX.</summary>
    private const int ShortStringLength = 64;

    // NV_EDID_V3: version, 256 data bytes (NV_EDID_DATA_SIZE), sizeofEDID, edidId, offset.
    private const int EdidPageSize = 256;
    private const int EdidDataOffset = 4;
    private const int EdidSizeOffset = EdidDataOffset + EdidPageSize;
    private const int EdidIdOffset = EdidSizeOffset + 4;
    private const int EdidReadOffsetOffset = EdidIdOffset + 4;
    private const int EdidStructSize = EdidReadOffsetOffset + 4;

    /// <summary>NV_EDID_VER3 = MAKE_NVAPI_VERSION(NV_EDID_V3, 3).</summary>
    private const uint EdidVersion = EdidStructSize | (3u << 16);

    /// <summary>Upper bound for the EDID size the driver reports (256 blocks of 128 bytes).</summary>
    private const int MaxEdidLength = 256 * 128;

    /// <summary>Offsets of the four 18-byte descriptors in the EDID base block.</summary>
    private static readonly int[] EdidDescriptorOffsets = [54, 72, 90, 108];

    private static readonly ConcurrentDictionary<uint, Delegate> Functions = new();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StatusFunction();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetErrorMessageFunction(int status, [Out] byte[] description);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumPhysicalGpusFunction([Out] IntPtr[] handles, out uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GpuGetFullNameFunction(IntPtr gpu, [Out] byte[] name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GpuGetConnectedDisplayIdsFunction(IntPtr gpu, [In, Out] byte[]? displayIds, ref uint count, uint flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GpuGetEdidFunction(IntPtr gpu, uint displayId, [In, Out] byte[] edid);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int MosaicEnumDisplayGridsFunction([In, Out] byte[]? grids, ref uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int MosaicSetDisplayGridsFunction([In] byte[] grids, uint count, uint flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int MosaicEnableCurrentTopoFunction(uint enable);

    [DllImport(Library, EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr QueryInterface(uint id);

    /// <summary>NvAPI_Initialize: must succeed before any other call.</summary>
    public static void Initialize() =>
        Check("NvAPI_Initialize", Resolve<StatusFunction>(IdInitialize, "NvAPI_Initialize")());

    /// <summary>NvAPI_Unload: releases the reference taken by <see cref="Initialize"/>.</summary>
    public static void Unload()
    {
        try
        {
            Check("NvAPI_Unload", Resolve<StatusFunction>(IdUnload, "NvAPI_Unload")());
        }
        finally
        {
            Functions.Clear();
        }
    }

    public static NvPhysicalGpuHandle[] EnumPhysicalGPUs()
    {
        var handles = new IntPtr[MaxPhysicalGpus];
        Check("NvAPI_EnumPhysicalGPUs",
            Resolve<EnumPhysicalGpusFunction>(IdEnumPhysicalGpus, "NvAPI_EnumPhysicalGPUs")(handles, out var count));
        return handles.Take((int)Math.Min(count, MaxPhysicalGpus)).Select(h => new NvPhysicalGpuHandle(h)).ToArray();
    }

    public static string GetGpuFullName(NvPhysicalGpuHandle gpu)
    {
        var name = new byte[ShortStringLength];
        Check("NvAPI_GPU_GetFullName", Resolve<GpuGetFullNameFunction>(IdGpuGetFullName, "NvAPI_GPU_GetFullName")(gpu.Handle, name));
        return ReadShortString(name);
    }

    /// <summary>All active grids (Surround grids and single displays as 1x1), via NvAPI_Mosaic_EnumDisplayGrids.</summary>
    public static NvMosaicGridTopoV2[] MosaicEnumDisplayGrids()
    {
        const string name = "NvAPI_Mosaic_EnumDisplayGrids";
        var enumerate = Resolve<MosaicEnumDisplayGridsFunction>(IdMosaicEnumDisplayGrids, name);

        // First call with no buffer returns the number of grids.
        uint count = 0;
        var status = enumerate(null, ref count);
        if (status == StatusEndEnumeration || (status == StatusOk && count == 0))
            return [];
        Check(name, status);

        var allocated = count;
        var buffer = new byte[checked((int)allocated * NvMosaicGridTopoV2.Size)];
        var empty = NvMosaicGridTopoV2.Create();
        for (var i = 0; i < allocated; i++)
            empty.WriteTo(GridSlice(buffer, i));

        status = enumerate(buffer, ref count);
        if (status == StatusEndEnumeration)
            return [];
        Check(name, status);

        // The driver may return fewer grids than it first reported.
        var grids = new NvMosaicGridTopoV2[Math.Min(count, allocated)];
        for (var i = 0; i < grids.Length; i++)
            grids[i] = NvMosaicGridTopoV2.ReadFrom(GridSlice(buffer, i));
        return grids;
    }

    /// <summary>NvAPI_Mosaic_SetDisplayGrids: applies the grids, replacing any that use the same displays.</summary>
    public static void MosaicSetDisplayGrids(NvMosaicGridTopoV2[] grids, NvMosaicSetDisplayTopoFlag flags)
    {
        ArgumentNullException.ThrowIfNull(grids);
        var buffer = new byte[checked(grids.Length * NvMosaicGridTopoV2.Size)];
        for (var i = 0; i < grids.Length; i++)
            grids[i].WriteTo(GridSlice(buffer, i));

        Check("NvAPI_Mosaic_SetDisplayGrids",
            Resolve<MosaicSetDisplayGridsFunction>(IdMosaicSetDisplayGrids, "NvAPI_Mosaic_SetDisplayGrids")(buffer, (uint)grids.Length, (uint)flags));
    }

    /// <summary>NvAPI_Mosaic_EnableCurrentTopo: enables or disables the current (previously set) topology.</summary>
    public static void MosaicEnableCurrentTopology(bool enable) =>
        Check("NvAPI_Mosaic_EnableCurrentTopo",
            Resolve<MosaicEnableCurrentTopoFunction>(IdMosaicEnableCurrentTopo, "NvAPI_Mosaic_EnableCurrentTopo")(enable ? 1u : 0u));

    /// <summary>Displays connected to one GPU, from the driver's cached state (no flags).</summary>
    public static NvGpuDisplayIds[] GetConnectedDisplayIds(NvPhysicalGpuHandle gpu)
    {
        const string name = "NvAPI_GPU_GetConnectedDisplayIds";
        var query = Resolve<GpuGetConnectedDisplayIdsFunction>(IdGpuGetConnectedDisplayIds, name);

        // First call with no buffer returns the number of displays.
        uint count = 0;
        Check(name, query(gpu.Handle, null, ref count, 0));
        if (count == 0)
            return [];

        var allocated = count;
        var buffer = new byte[checked((int)allocated * NvGpuDisplayIds.Size)];
        for (var i = 0; i < allocated; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(i * NvGpuDisplayIds.Size), NvGpuDisplayIds.Version);

        Check(name, query(gpu.Handle, buffer, ref count, 0));

        var displays = new NvGpuDisplayIds[Math.Min(count, allocated)];
        for (var i = 0; i < displays.Length; i++)
            displays[i] = NvGpuDisplayIds.ReadFrom(buffer.AsSpan(i * NvGpuDisplayIds.Size, NvGpuDisplayIds.Size));
        return displays;
    }

    /// <summary>
    /// The display's whole EDID via NvAPI_GPU_GetEDID, read 256 bytes at a time. A read is
    /// restarted when the EDID changes part way through (the driver's edidId differs).
    /// </summary>
    public static NvEdid GetEdid(NvPhysicalGpuHandle gpu, uint displayId)
    {
        var read = Resolve<GpuGetEdidFunction>(IdGpuGetEdid, "NvAPI_GPU_GetEDID");
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (TryReadEdid(read, gpu, displayId) is { } data)
                return new NvEdid(data);
        }

        throw new InvalidOperationException($"The EDID of display 0x{displayId:X8} kept changing while it was read");
    }

    /// <summary>
    /// The monitor serial number from the EDID's display descriptor tagged 0xFF, or null when the
    /// EDID has none.
    /// </summary>
    public static string? ParseEdidSerial(byte[] edid)
    {
        ReadOnlySpan<byte> header = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];
        if (edid is null || edid.Length < 128 || !edid.AsSpan(0, header.Length).SequenceEqual(header))
            return null;

        foreach (var offset in EdidDescriptorOffsets)
        {
            // A display descriptor (rather than a detailed timing) starts with a zero pixel clock,
            // then a zero byte and its tag.
            var descriptor = edid.AsSpan(offset, 18);
            if (descriptor[0] != 0 || descriptor[1] != 0 || descriptor[2] != 0 || descriptor[3] != 0xFF)
                continue;

            // Up to 13 characters, ended by a line feed and padded with spaces.
            var text = descriptor.Slice(5, 13);
            var end = text.IndexOfAny((byte)0x0A, (byte)0x00);
            if (end >= 0)
                text = text[..end];

            var serial = Encoding.ASCII.GetString(text).Trim();
            if (serial.Length > 0)
                return serial;
        }

        return null;
    }

    /// <summary>Reads every page of the EDID; null when the EDID changed between pages.</summary>
    private static byte[]? TryReadEdid(GpuGetEdidFunction read, NvPhysicalGpuHandle gpu, uint displayId)
    {
        var page = new byte[EdidStructSize];
        byte[]? data = null;
        uint edidId = 0;
        var offset = 0;
        do
        {
            Array.Clear(page);
            BinaryPrimitives.WriteUInt32LittleEndian(page, EdidVersion);
            BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(EdidReadOffsetOffset), (uint)offset);
            Check("NvAPI_GPU_GetEDID", read(gpu.Handle, displayId, page));

            var id = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(EdidIdOffset));
            if (data is null)
            {
                // A driver that leaves the size at zero still filled the first page.
                var size = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(EdidSizeOffset));
                data = new byte[size == 0 ? EdidPageSize : (int)Math.Min(size, MaxEdidLength)];
                edidId = id;
            }
            else if (id != edidId)
            {
                return null;
            }

            var length = Math.Min(EdidPageSize, data.Length - offset);
            page.AsSpan(EdidDataOffset, length).CopyTo(data.AsSpan(offset));
            offset += EdidPageSize;
        }
        while (offset < data.Length);

        return data;
    }

    private static Span<byte> GridSlice(byte[] buffer, int index) =>
        buffer.AsSpan(index * NvMosaicGridTopoV2.Size, NvMosaicGridTopoV2.Size);

    private static T Resolve<T>(uint id, string name) where T : Delegate =>
        (T)Functions.GetOrAdd(id, static (key, function) =>
        {
            var pointer = QueryInterface(key);
            return pointer == IntPtr.Zero
                ? throw new NvApiException(function, StatusNoImplementation, "not available in this driver")
                : Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }, name);

    private static void Check(string function, int status)
    {
        if (status != StatusOk)
            throw new NvApiException(function, status, DescribeStatus(status));
    }

    /// <summary>The driver's text for a status (NvAPI_GetErrorMessage), or null if it has none.</summary>
    private static string? DescribeStatus(int status)
    {
        try
        {
            var text = new byte[ShortStringLength];
            return Resolve<GetErrorMessageFunction>(IdGetErrorMessage, "NvAPI_GetErrorMessage")(status, text) == StatusOk
                ? ReadShortString(text)
                : null;
        }
        catch (Exception)
        {
            // The description is optional; the status itself is always reported.
            return null;
        }
    }

    private static string ReadShortString(byte[] text)
    {
        var length = Array.IndexOf(text, (byte)0);
        return Encoding.ASCII.GetString(text, 0, length < 0 ? text.Length : length).Trim();
    }
}
