using System.IO;
using Serilog;
using SimSwitch.Core;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.App.Services;

/// <summary>
/// First-run state: the welcome overlay and the "what's next" dialog after the first profile.
/// Completion is kept across runs as a marker file in the data directory.
/// </summary>
public class OnboardingService
{
    private static readonly ILogger Logger = Log.ForContext<OnboardingService>();
    private readonly IProfileService _profileService;
    private readonly string _markerPath = Path.Combine(AppPaths.DataDirectory, "onboarding-complete");

    public OnboardingService(IProfileService profileService)
    {
        _profileService = profileService;
    }

    /// <summary>True until onboarding is completed, and only while no profile exists, so
    /// installs that already have profiles never see the welcome screen.</summary>
    public bool ShouldShowWelcome => !File.Exists(_markerPath) && IsFirstProfile;

    /// <summary>True while no profile exists yet, i.e. the next saved profile is the first.</summary>
    public bool IsFirstProfile => _profileService.GetAllProfiles().Count == 0;

    /// <summary>Writes the marker file; a failed write is logged and the welcome may show again.</summary>
    public void MarkOnboardingComplete()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            File.WriteAllText(_markerPath, string.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to write onboarding marker {Path}", _markerPath);
        }
    }
}
