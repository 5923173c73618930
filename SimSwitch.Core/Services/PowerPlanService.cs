using System.Runtime.InteropServices;
using Serilog;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.Core.Services;

/// <summary>
/// Lists and activates Windows power plans through powrprof.dll. Failures are logged and give an
/// empty list or false.
/// </summary>
public class PowerPlanService : IPowerPlanService
{
    private readonly ILogger _logger = Log.ForContext<PowerPlanService>();

    public List<PowerPlanInfo> GetAvailablePlans()
    {
        var plans = new List<PowerPlanInfo>();
        try
        {
            // One Guid-sized buffer serves every index of the loop. The finally frees it even when
            // enumeration throws.
            var guidBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
            try
            {
                // The index climbs until ERROR_NO_MORE_ITEMS. Any other result code also ends the
                // loop, and the plans read so far are kept.
                for (uint index = 0; ; index++)
                {
                    // The size is reset on each pass because PowerEnumerate takes it by reference
                    // and may overwrite it.
                    var size = (uint)Marshal.SizeOf<Guid>();
                    var result = NativeMethods.PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        NativeMethods.ACCESS_SCHEME, index, guidBuffer, ref size);
                    if (result == NativeMethods.ERROR_NO_MORE_ITEMS)
                        break;
                    if (result != NativeMethods.ERROR_SUCCESS)
                    {
                        _logger.Warning("PowerEnumerate failed with {Result}", result);
                        break;
                    }

                    // The GUID is copied out of the buffer before the next call reuses it.
                    var planGuid = Marshal.PtrToStructure<Guid>(guidBuffer);
                    plans.Add(new PowerPlanInfo { Guid = planGuid, Name = ReadFriendlyName(planGuid) });
                }
            }
            finally
            {
                Marshal.FreeHGlobal(guidBuffer);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not list power plans");
            // An exception discards any plans already read, so the caller gets either the whole
            // list or an empty one.
            return new List<PowerPlanInfo>();
        }
        return plans;
    }

    public bool SetActivePlan(Guid planGuid)
    {
        try
        {
            var result = NativeMethods.PowerSetActiveScheme(IntPtr.Zero, ref planGuid);
            if (result == NativeMethods.ERROR_SUCCESS)
            {
                _logger.Information("Activated power plan {Guid}", planGuid);
                return true;
            }
            _logger.Warning("PowerSetActiveScheme({Guid}) failed with {Result}", planGuid, result);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not activate power plan {Guid}", planGuid);
        }
        return false;
    }

    /// <summary>The plan's name; its GUID when the name cannot be read.</summary>
    private static string ReadFriendlyName(Guid planGuid)
    {
        uint size = 0;
        // The first call passes no buffer and only asks for the name's size in bytes. When that
        // size comes back as 0, the GUID's text is used instead.
        NativeMethods.PowerReadFriendlyName(IntPtr.Zero, ref planGuid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref size);
        if (size == 0)
            return planGuid.ToString();

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            return NativeMethods.PowerReadFriendlyName(IntPtr.Zero, ref planGuid, IntPtr.Zero, IntPtr.Zero, buffer, ref size) == NativeMethods.ERROR_SUCCESS
                ? Marshal.PtrToStringUni(buffer) ?? planGuid.ToString()
                : planGuid.ToString();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static class NativeMethods
    {
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_NO_MORE_ITEMS = 259;
        /// <summary>POWER_DATA_ACCESSOR value that enumerates power schemes.</summary>
        public const uint ACCESS_SCHEME = 16;

        [DllImport("powrprof.dll")]
        public static extern uint PowerEnumerate(IntPtr rootPowerKey, IntPtr schemeGuid, IntPtr subGroupOfPowerSettingsGuid,
            uint accessFlags, uint index, IntPtr buffer, ref uint bufferSize);

        [DllImport("powrprof.dll")]
        public static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid, IntPtr subGroupOfPowerSettingsGuid,
            IntPtr powerSettingGuid, IntPtr buffer, ref uint bufferSize);

        [DllImport("powrprof.dll")]
        public static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);
    }
}
