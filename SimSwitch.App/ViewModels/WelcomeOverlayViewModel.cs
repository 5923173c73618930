/*
 * Drives a two-page welcome overlay: NextPage moves to the second page, CreateProfile only raises
 * an event for the host, and Skip records onboarding as complete before raising Dismissed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimSwitch.App.Services;

namespace SimSwitch.App.ViewModels;

public partial class WelcomeOverlayViewModel : ObservableObject
{
    private readonly OnboardingService _onboardingService;

    [ObservableProperty] private int _currentPage;

    public event Action? CreateProfileRequested;
    public event Action? Dismissed;

    public WelcomeOverlayViewModel(OnboardingService onboardingService)
    {
        _onboardingService = onboardingService;
    }

    [RelayCommand]
    private void NextPage()
    {
        // Sets page 1 outright rather than incrementing, so repeated calls stay on the second
        // page.
        CurrentPage = 1;
    }

    [RelayCommand]
    private void CreateProfile()
    {
        CreateProfileRequested?.Invoke();
    }

    [RelayCommand]
    private void Skip()
    {
        _onboardingService.MarkOnboardingComplete();
        Dismissed?.Invoke();
    }
}
