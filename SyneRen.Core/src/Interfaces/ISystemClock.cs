/*
 * The current UTC time, which HotkeyStateMachine reads to measure how long the combo was held.
 */
namespace SyneRen.Core.Interfaces;

public interface ISystemClock
{
    DateTimeOffset UtcNow { get; }
}
