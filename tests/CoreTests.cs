using SimSwitch.Core.Configuration;
using SimSwitch.Core.Helpers;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services;

namespace SimSwitch.Tests;

public class CoreTests
{
    private const string Speakers = "6f1c1c2e-1111-4a5b-9c1d-000000000001";
    private const string Headset = "6f1c1c2e-2222-4a5b-9c1d-000000000002";

    [Fact]
    public void ProfileNameValidator_RejectsNamesUnsafeOnACommandLineOrInAFileName()
    {
        Assert.True(ProfileNameValidator.IsValid("Race Night (VR)", out var error));
        Assert.Null(error);
        // Each entry breaks a different rule: empty, whitespace only, a double quote, a path
        // separator, a colon, a control character and a 101-character name.
        foreach (var bad in new[] { "", "   ", "Say \"hi\"", "a/b", "a:b", "tab\there", new string('x', 101) })
        {
            Assert.False(ProfileNameValidator.IsValid(bad, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }
        // Sanitize trims the outer spaces and drops the quotes; when nothing usable remains, as
        // with a string of quotes and a pipe, it falls back to "Profile".
        Assert.Equal("Say hi", ProfileNameValidator.Sanitize(" Say \"hi\" "));
        Assert.Equal("Profile", ProfileNameValidator.Sanitize("\"\"|"));
    }

    [Fact]
    public void Settings_AreSavedAndLoadedAgain_AndAnUnreadableFileGivesDefaults()
    {
        var dir = TestEnvironment.NewDataDirectory();
        var startup = Guid.NewGuid();
        var config = new ConfigManager(dir);
        config.Settings.EnableGameDetection = true;
        config.Settings.StartupProfileId = startup;
        config.Settings.WindowWidth = 900;
        config.Save();

        var reloaded = new ConfigManager(dir).Settings;
        Assert.True(reloaded.EnableGameDetection);
        Assert.Equal(startup, reloaded.StartupProfileId);
        Assert.Equal(900, reloaded.WindowWidth);

        // A malformed settings file must not throw; the next ConfigManager starts from defaults,
        // seen here as a null startup profile.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ broken");
        Assert.Null(new ConfigManager(dir).Settings.StartupProfileId);
    }

    [Fact]
    public void Profiles_AreSavedListedActivatedAndDeleted_AcrossInstances()
    {
        var dir = TestEnvironment.NewDataDirectory();
        var service = new ProfileService(dir);
        var race = new Profile { Name = "Race", GameTriggers = { new() { ProcessName = "acs", DisplayName = "AC" } } };
        var desk = new Profile { Name = "Desk" };
        service.SaveProfile(race);
        service.SaveProfile(desk);
        service.SetActiveProfile(race.Id);
        // A corrupt file in the Profiles folder must be skipped rather than break loading for the
        // other profiles.
        File.WriteAllText(Path.Combine(dir, "Profiles", "broken.json"), "{ not a profile");

        var reopened = new ProfileService(dir);
        // Desk comes before Race although Race was saved first, so the listing is ordered by name,
        // not by save order.
        Assert.Equal(["Desk", "Race"], reopened.GetAllProfiles().Select(p => p.Name));
        Assert.Equal("acs", reopened.GetProfile(race.Id)!.GameTriggers.Single().ProcessName);
        Assert.Equal(race.Id, reopened.GetActiveProfile()!.Id);

        reopened.DeleteProfile(race.Id);
        Assert.Null(new ProfileService(dir).GetProfile(race.Id));
        // Deleting the active profile also clears the persisted active id.
        Assert.Null(new ProfileService(dir).GetActiveProfile());
        Assert.Single(new ProfileService(dir).GetAllProfiles());
    }

    [Fact]
    public async Task SwitchToProfile_ClosesAndLaunchesApps_SetsAudio_AndMarksItActive()
    {
        var dir = TestEnvironment.NewDataDirectory();
        var profiles = new ProfileService(dir);
        using var switcher = TestEnvironment.CreateSwitcher(profiles, new ConfigManager(dir));
        var audio = new AudioService();
        // Starts from Speakers so the later change to Headset can be observed.
        Assert.True(audio.SetDefaultDevice(Speakers));
        var running = TestEnvironment.StartNamedProcess("ssw_kill");
        var profile = new Profile
        {
            Name = "Race",
            AudioDeviceId = Headset,
            AudioDeviceName = "Headset",
            AppsToKill = { new() { ProcessName = "ssw_kill", DisplayName = "Chat" } },
            AppsToLaunch = { new() { ExecutablePath = "/bin/true", DisplayName = "Telemetry" } }
        };
        profiles.SaveProfile(profile);

        try
        {
            var result = await switcher.SwitchToProfileAsync(profile);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.True(running.HasExited);
            // Steps run in a fixed order: kill processes, set audio, launch apps, then mark the
            // profile active.
            Assert.Equal(["Kill Chat", "Set audio: Headset", "Launch Telemetry", "Profile \"Race\" activated"],
                result.Steps.Select(s => s.StepName));
            Assert.All(result.Steps, s => Assert.True(s.Success, s.SummaryText));
            Assert.Equal(Headset, audio.GetCurrentDefault()!.Id);
            Assert.Equal(profile.Id, profiles.GetActiveProfile()!.Id);
            Assert.NotNull(profiles.GetProfile(profile.Id)!.LastUsedAt);
        }
        finally
        {
            TestEnvironment.Stop(running);
        }
    }

    [Fact]
    public async Task SwitchSuccess_IgnoresNonFatalStepFailures_ButNotFatalOnes()
    {
        var dir = TestEnvironment.NewDataDirectory();
        var profiles = new ProfileService(dir);
        var config = new ConfigManager(dir);

        // An unknown audio device fails a "Set audio" step, which does not fail the switch.
        var lenient = new Profile { Name = "Lenient", AudioDeviceId = Guid.NewGuid().ToString(), AudioDeviceName = "Gone" };
        using (var switcher = TestEnvironment.CreateSwitcher(profiles, config))
        {
            var result = await switcher.SwitchToProfileAsync(lenient);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.False(result.Steps.Single(s => s.StepName == "Set audio: Gone").Success);
        }

        // The power plan cannot be set here (no powrprof.dll): a fatal step, named in the error,
        // while the profile still becomes the active one.
        var strict = new Profile { Name = "Strict", PowerPlanGuid = Guid.NewGuid(), PowerPlanName = "Balanced" };
        using (var switcher = TestEnvironment.CreateSwitcher(profiles, config))
        {
            var result = await switcher.SwitchToProfileAsync(strict);
            Assert.False(result.Success);
            // The error message names the failing step and appends "failed".
            Assert.Equal("Set power plan: Balanced failed", result.ErrorMessage);
            // Even after a fatal step the switch still marks the profile active.
            Assert.Equal(strict.Id, profiles.GetActiveProfile()!.Id);
        }
    }

    [Fact]
    public async Task UsbDiff_DisablesTheTargetsDevices_AndReEnablesTrackedOnesLater()
    {
        var dir = TestEnvironment.NewDataDirectory();
        var profiles = new ProfileService(dir);
        var config = new ConfigManager(dir);
        config.Settings.EnableUsbManagement = true;
        // Wheel and pedals share a random vendor id and differ only in product id, e.g.
        // VID_1A2B&PID_0001 and VID_1A2B&PID_0002; the fake's instance ids wrap these as
        // USB\VID_1A2B&PID_0001\1.
        var wheel = $"VID_{Random.Shared.Next(0x1000, 0xFFFF):X4}&PID_0001";
        var pedals = wheel.Replace("PID_0001", "PID_0002");
        var usb = new FakeUsbDevices { [$@"USB\{wheel}\1"] = true, [$@"USB\{pedals}\1"] = true };

        var race = new Profile { Name = "Race", DevicesToDisable = { new() { VidPid = wheel, FriendlyName = "Wheel" } } };
        profiles.SaveProfile(race);
        using (var switcher = TestEnvironment.CreateSwitcher(profiles, config, usb))
        {
            var result = await switcher.SwitchToProfileAsync(race);
            Assert.Contains(result.Steps, s => s.StepName == "Disable USB: Wheel" && s.Success);
            Assert.False(usb[$@"USB\{wheel}\1"]);
        }

        // No profile names the wheel any more: only the persisted tracker remembers it. The pedals
        // are enabled already, so they get no step.
        profiles.DeleteProfile(race.Id);
        var desk = new Profile { Name = "Desk", DevicesToEnable = { new() { VidPid = pedals, FriendlyName = "Pedals" } } };
        using (var switcher = TestEnvironment.CreateSwitcher(profiles, config, usb))
        {
            var result = await switcher.SwitchToProfileAsync(desk);
            // The re-enable step is named by the stored VidPid string, since no profile holds a
            // friendly name for the wheel any more.
            Assert.Equal([$"Enable USB: {wheel}"], result.Steps.Where(s => s.StepName.Contains("USB")).Select(s => s.StepName));
            Assert.True(usb[$@"USB\{wheel}\1"]);
        }
    }

    [Fact]
    public async Task GameDetection_RaisesOnceForTheTriggeredProfile_NotForTheActiveOne()
    {
        var dir = TestEnvironment.NewDataDirectory();
        var profiles = new ProfileService(dir);
        // Both profiles trigger on the same process, but Home is active, so only Race may be
        // raised, and only once in the four-second window.
        var home = new Profile { Name = "Home", GameTriggers = { new() { ProcessName = "ssw_game" } } };
        var race = new Profile { Name = "Race", GameTriggers = { new() { ProcessName = "ssw_game" } } };
        profiles.SaveProfile(home);
        profiles.SaveProfile(race);
        profiles.SetActiveProfile(home.Id);
        var game = TestEnvironment.StartNamedProcess("ssw_game");
        var detected = await DetectAsync(profiles, TimeSpan.FromSeconds(4));
        TestEnvironment.Stop(game);

        Assert.Equal([race.Id], detected.Select(p => p.Id));
    }

    [Fact]
    public async Task GameTriggers_MatchByPrefixFromThreeCharacters_AndSkipAmbiguousGames()
    {
        var game = TestEnvironment.StartNamedProcess("ssw_prefixgame");
        try
        {
            async Task<List<Profile>> DetectWith(params string[] triggers)
            {
                var profiles = new ProfileService(TestEnvironment.NewDataDirectory());
                foreach (var trigger in triggers)
                    profiles.SaveProfile(new Profile { Name = trigger, GameTriggers = { new() { ProcessName = trigger } } });
                return await DetectAsync(profiles, TimeSpan.FromSeconds(1.5));
            }

            // "ssw_pre" matches the running "ssw_prefixgame" as a prefix; the two-character "ss"
            // matches nothing.
            Assert.Equal(["ssw_pre"], (await DetectWith("ssw_pre")).Select(p => p.Name));
            Assert.Empty(await DetectWith("ss"));
            // Two profiles matching the same process make it ambiguous, so no profile is raised.
            Assert.Empty(await DetectWith("ssw_prefixgame", "ssw_prefix"));
        }
        finally
        {
            TestEnvironment.Stop(game);
        }
    }

    private static async Task<List<Profile>> DetectAsync(ProfileService profiles, TimeSpan watchFor)
    {
        var detected = new List<Profile>();
        // The switcher gets its own fresh config directory; only the profile service is shared
        // with the caller.
        using var switcher = TestEnvironment.CreateSwitcher(profiles, new ConfigManager(TestEnvironment.NewDataDirectory()));
        using var detection = new GameDetectionService(profiles, switcher);
        // The handler and the final copy both lock the list, so an event arriving as detection
        // stops cannot change it while it is copied.
        detection.GameDetected += p => { lock (detected) detected.Add(p); };
        detection.Start();
        await Task.Delay(watchFor);
        detection.Stop();
        lock (detected) return detected.ToList();
    }

    /// <summary>USB devices by instance id, true when enabled.</summary>
    private sealed class FakeUsbDevices : Dictionary<string, bool>, SimSwitch.Core.Services.Interfaces.IUsbDeviceService
    {
        /// <summary>
        /// Throws, so any call to it fails the test; the switcher must find devices by VidPid
        /// alone.
        /// </summary>
        public List<UsbDeviceInfo> GetUsbDevices() => throw new NotSupportedException();
        public List<string> FindInstanceIdsByVidPid(string vidPid) =>
            Keys.Where(id => id.Contains(vidPid, StringComparison.OrdinalIgnoreCase)).ToList();
        /// <summary>
        /// The dictionary indexer throws for an id that is not in the table.
        /// </summary>
        public bool IsDeviceEnabled(string instanceId) => this[instanceId];
        public (bool Success, string? Error) EnableDevice(string instanceId) { lock (this) this[instanceId] = true; return (true, null); }
        public (bool Success, string? Error) DisableDevice(string instanceId) { lock (this) this[instanceId] = false; return (true, null); }
    }
}
