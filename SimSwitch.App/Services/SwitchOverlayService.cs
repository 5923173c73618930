using System.Windows;
using System.Windows.Threading;
using Serilog;
using SimSwitch.App.Helpers;
using SimSwitch.App.ViewModels;
using SimSwitch.App.Views;
using SimSwitch.Core.Models;

namespace SimSwitch.App.Services;

/// <summary>One open switch overlay: the window, its view model and the progress sink feeding it.</summary>
public sealed class SwitchOverlayHandle
{
    internal SwitchOverlayHandle(SwitchOverlayWindow window, SwitchOverlayViewModel viewModel)
    {
        Window = window;
        ViewModel = viewModel;
        // Created on the UI thread, so reports from the thread-pool switch are posted back to it.
        Progress = new Progress<SwitchStepResult>(viewModel.ReportStep);
    }

    internal SwitchOverlayWindow Window { get; }
    internal SwitchOverlayViewModel ViewModel { get; }

    /// <summary>Feeds <see cref="SwitchOverlayViewModel.ReportStep"/> on the UI thread.</summary>
    public IProgress<SwitchStepResult> Progress { get; }
}

/// <summary>
/// Shows the topmost, non-activating overlay that follows a profile switch step by step.
/// </summary>
public class SwitchOverlayService
{
    private static readonly ILogger Logger = Log.ForContext<SwitchOverlayService>();

    private SwitchOverlayHandle? _current;
    private bool _hiddenForDisplayChange;

    /// <summary>Opens the overlay for <paramref name="profileName"/>; call on the UI thread.</summary>
    public SwitchOverlayHandle Show(string profileName)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
            return dispatcher.Invoke(() => Show(profileName));

        var vm = new SwitchOverlayViewModel();
        vm.Begin(profileName);
        var window = new SwitchOverlayWindow { DataContext = vm };
        var handle = new SwitchOverlayHandle(window, vm);

        window.Closed += (_, _) =>
        {
            if (_current == handle)
            {
                _current = null;
                _hiddenForDisplayChange = false;
            }
        };

        _current = handle;
        _hiddenForDisplayChange = false;
        window.Show();
        Logger.Debug("Switch overlay shown for {Name}", profileName);
        return handle;
    }

    /// <summary>
    /// Shows the result and starts closing the overlay after a short delay; it returns without
    /// waiting for the close, so the caller can release the switch at once.
    /// </summary>
    public async Task FinishAsync(SwitchOverlayHandle handle, bool success, string? errorMessage)
    {
        try
        {
            // Background priority runs after step reports still queued at Normal priority, so the
            // last steps are listed before the result is shown.
            await handle.Window.Dispatcher.InvokeAsync(
                () => handle.ViewModel.Finish(success, errorMessage), DispatcherPriority.Background);
            _ = handle.Window.CloseAfterDelayAsync();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to finish the switch overlay");
        }
    }

    /// <summary>Hides the open overlay before the display layout changes (UI thread).</summary>
    public void HideForDisplayChange()
    {
        if (_current?.Window is { IsVisible: true } window)
        {
            window.Hide();
            _hiddenForDisplayChange = true;
        }
    }

    /// <summary>Re-shows an overlay hidden by <see cref="HideForDisplayChange"/>, centred on the
    /// new primary screen (UI thread).</summary>
    public void ShowAfterDisplayChange()
    {
        if (!_hiddenForDisplayChange || _current == null) return;
        _hiddenForDisplayChange = false;
        var window = _current.Window;
        window.Show();
        var position = MonitorBoundsHelper.CenterOnPrimary(window.ActualWidth, window.ActualHeight);
        window.Left = position.X;
        window.Top = position.Y;
    }
}
