using System.Threading;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.App.Services;

/// <summary>
/// Lets one profile switch run at a time across the dashboard and the widget. Every successful
/// <see cref="TryEnter"/> must be paired with one <see cref="Exit"/>.
/// </summary>
public static class SwitchGate
{
    private static int _busy;

    /// <summary>
    /// Claims the gate. Returns false when a switch already holds it or the switcher reports a
    /// switch in progress (for example one started by game detection outside the gate).
    /// </summary>
    public static bool TryEnter(IProfileSwitcher switcher)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            return false;

        if (switcher.IsSwitchInProgress)
        {
            Interlocked.Exchange(ref _busy, 0);
            return false;
        }

        return true;
    }

    /// <summary>Releases the gate claimed by a successful <see cref="TryEnter"/>.</summary>
    public static void Exit() => Interlocked.Exchange(ref _busy, 0);
}
