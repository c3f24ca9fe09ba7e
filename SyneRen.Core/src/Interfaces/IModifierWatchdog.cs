/*
 * Starts a periodic check that releases combo keys whose key-up was missed; disposing stops it.
 */
namespace SyneRen.Core.Interfaces;

public interface IModifierWatchdog : IDisposable
{
    void Start();
}
