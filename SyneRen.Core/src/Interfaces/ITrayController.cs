/*
 * Lets other code ask the tray to announce an available update version.
 */
namespace SyneRen.Core.Interfaces;

public interface ITrayController
{
    void ShowUpdateNotification(string version);
}
