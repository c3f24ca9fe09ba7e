/*
 * Shows and hides the overlay and sets its state, with failure details when an injection failed.
 */
using SyneRen.Core.UI;

namespace SyneRen.Core.Interfaces;

public interface IOverlayWindow
{
    void ShowOverlay();
    void HideOverlay();
    void SetState(OverlayState state, InjectionFailedEventArgs? failureDetails = null);
}
