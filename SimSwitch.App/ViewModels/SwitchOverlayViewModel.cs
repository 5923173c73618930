/*
 * Holds the bindable state of the progress overlay for one profile switch, driven in order: Begin
 * resets everything, ReportStep appends each finished step, and Finish records the outcome. On
 * failure, Finish takes its reason from the given message, then from the first failed step's
 * message, and otherwise uses a generic text.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SimSwitch.Core.Models;

namespace SimSwitch.App.ViewModels;

public partial class SwitchOverlayViewModel : ObservableObject
{
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _profileName = string.Empty;
    [ObservableProperty] private string _currentStep = "Preparing...";
    [ObservableProperty] private bool _isSuccess;
    [ObservableProperty] private bool _isFailure;
    [ObservableProperty] private string _failureReason = string.Empty;
    [ObservableProperty] private ObservableCollection<OverlayStepItem> _completedSteps = new();

    public void Begin(string profileName)
    {
        ProfileName = profileName;
        CurrentStep = "Preparing...";
        IsActive = true;
        IsSuccess = false;
        IsFailure = false;
        FailureReason = string.Empty;
        // Clears the existing collection rather than replacing it, so views bound to it see the
        // items removed.
        CompletedSteps.Clear();
    }

    public void ReportStep(SwitchStepResult step)
    {
        CompletedSteps.Add(new OverlayStepItem
        {
            Name = step.StepName,
            Success = step.Success,
            Message = step.Message ?? string.Empty
        });
        // Shows the most recently reported step's name, whether that step succeeded or failed.
        CurrentStep = step.StepName;
    }

    public void Finish(bool success, string? errorMessage = null)
    {
        IsActive = false;
        IsSuccess = success;
        IsFailure = !success;
        CurrentStep = success ? "Done" : "Switch Failed";

        if (!success)
        {
            var reason = errorMessage;
            if (string.IsNullOrEmpty(reason))
            {
                // Example: steps A (ok) and B (failed, "timeout") with no errorMessage give the
                // reason "timeout".
                var failedStep = CompletedSteps.FirstOrDefault(s => !s.Success);
                reason = failedStep?.Message;
            }
            // An empty errorMessage counts as missing, the same as null.
            FailureReason = string.IsNullOrEmpty(reason) ? "An unknown error occurred" : reason;
        }
        else
        {
            FailureReason = string.Empty;
        }
    }
}

public class OverlayStepItem
{
    public string Name { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
