using System.Diagnostics;
using System.Runtime.CompilerServices;
using SimSwitch.Core.Configuration;
using SimSwitch.Core.Services;
using SimSwitch.Core.Services.Interfaces;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimSwitch.Tests;

/// <summary>
/// Points the display and audio stand-ins at the test data, and builds the services the way the
/// program wires them, over a throw-away data directory.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void SeedStandIns()
    {
        Environment.SetEnvironmentVariable("SIMSWITCH_STUB_DISPLAYS", Path.Combine(AppContext.BaseDirectory, "data", "displays.json"));
        Environment.SetEnvironmentVariable("SIMSWITCH_STUB_AUDIO", Path.Combine(AppContext.BaseDirectory, "data", "audio.json"));
    }

    public static string NewDataDirectory() =>
        Directory.CreateTempSubdirectory("simswitch-tests-").FullName;

    /// <summary>The switcher over the real services, with USB handled by <paramref name="usb"/> when given.</summary>
    public static ProfileSwitcher CreateSwitcher(ProfileService profiles, ConfigManager config, IUsbDeviceService? usb = null) =>
        new(new DisplayService(), new AudioService(), new PowerPlanService(), new ProcessService(), profiles,
            usb ?? new UsbDeviceService(), new WindowResizeService(), config);

    /// <summary>Starts a long sleep under its own process name (at most 15 characters).</summary>
    public static Process StartNamedProcess(string name)
    {
        var path = Path.Combine(NewDataDirectory(), name);
        File.Copy("/bin/sleep", path);
        return Process.Start(path, "60");
    }

    public static void Stop(Process process)
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
