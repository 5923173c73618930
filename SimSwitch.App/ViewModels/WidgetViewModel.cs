/*
 * Lists the profiles flagged for the widget and switches to one on command, showing progress in
 * the overlay and a short status text. A switch runs only when this view model's IsSwitching flag
 * is clear and the shared SwitchGate can be entered. A successful switch marks the profile active
 * and reloads the dashboard's profiles. The status text clears 2.5 seconds after the latest call
 * to HideStatusAfterDelay.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;
using SimSwitch.App.Services;

namespace SimSwitch.App.ViewModels;

public partial class WidgetViewModel : ObservableObject
{
    private readonly IProfileService _profileService;
    private readonly IProfileSwitcher _profileSwitcher;
    private readonly SwitchOverlayService _overlayService;

    [ObservableProperty] private ObservableCollection<Profile> _widgetProfiles = new();
    [ObservableProperty] private Guid? _activeProfileId;
    [ObservableProperty] private bool _isSwitching;
    [ObservableProperty] private Guid? _switchingProfileId;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _showStatus;

    private CancellationTokenSource? _hideStatusCts;

    public WidgetViewModel(
        IProfileService profileService,
        IProfileSwitcher profileSwitcher,
        SwitchOverlayService overlayService)
    {
        _profileService = profileService;
        _profileSwitcher = profileSwitcher;
        _overlayService = overlayService;
        RefreshProfiles();
    }

    public void RefreshProfiles()
    {
        var widget = _profileService.GetAllProfiles().Where(p => p.ShowOnWidget).ToList();
        var currentIds = WidgetProfiles.Select(p => p.Id).ToList();
        var newIds = widget.Select(p => p.Id).ToList();

        // Replaces the collection only when the IDs or their order differ, so an unchanged list is
        // not rebuilt on each refresh.
        if (!currentIds.SequenceEqual(newIds))
        {
            WidgetProfiles = new ObservableCollection<Profile>(widget);
        }

        var active = _profileService.GetActiveProfile();
        // The active ID is updated on every call, even when the list is kept.
        ActiveProfileId = active?.Id;
    }

    [RelayCommand]
    private async Task SwitchToProfile(Profile profile)
    {
        if (profile == null) return;

        // Short-circuits on IsSwitching, so TryEnter runs only when no switch from this widget is
        // underway; a failed TryEnter returns without calling Exit, since the gate was not taken.
        if (IsSwitching || !SwitchGate.TryEnter(_profileSwitcher))
        {
            StatusText = "A switch is already in progress";
            ShowStatus = true;
            // Not awaited: the message stays up and is cleared later by the timer.
            HideStatusAfterDelay();
            return;
        }

        IsSwitching = true;
        SwitchingProfileId = profile.Id;
        StatusText = $"Switching to {profile.Name}...";
        ShowStatus = true;

        var overlay = _overlayService.Show(profile.Name);

        try
        {
            // Runs the switch through Task.Run and reports each step to the overlay through its
            // Progress.
            var result = await Task.Run(() => _profileSwitcher.SwitchToProfileAsync(profile, overlay.Progress));

            if (result.Success)
            {
                ActiveProfileId = profile.Id;
                StatusText = "✓ Done";

                // Refresh main window if open
                var dashboardVm = App.Services.GetService(typeof(DashboardViewModel)) as DashboardViewModel;
                // Goes through the application dispatcher; nothing reloads if there is no current
                // Application or no registered dashboard view model.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    dashboardVm?.LoadProfiles();
                });
            }
            else
            {
                StatusText = "✗ Failed";
            }

            // Finish the overlay — widget status lingers briefly via HideStatusAfterDelay below
            await _overlayService.FinishAsync(overlay, result.Success, result.ErrorMessage);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Profile switch failed from widget");
            StatusText = "✗ Failed";
            // The overlay is still finished on an exception, with a generic reason in place of the
            // exception text.
            await _overlayService.FinishAsync(overlay, false, "Unexpected error");
        }
        finally
        {
            IsSwitching = false;
            SwitchingProfileId = null;
            // Releases the gate on every path that passed TryEnter, whether the switch succeeded,
            // failed or threw.
            SwitchGate.Exit();
            HideStatusAfterDelay();
        }
    }

    private async Task HideStatusAfterDelay()
    {
        // Cancels any pending hide so only the newest timer clears the status; e.g. status calls
        // at 0 s and 1 s clear it at 3.5 s.
        _hideStatusCts?.Cancel();
        _hideStatusCts?.Dispose();
        _hideStatusCts = new CancellationTokenSource();

        try
        {
            // A cancelled delay throws here and skips the clearing, leaving the status for the
            // newer timer.
            await Task.Delay(2500, _hideStatusCts.Token);
            ShowStatus = false;
            StatusText = string.Empty;
        }
        catch (TaskCanceledException)
        {
            // Ignored
        }
    }
}
