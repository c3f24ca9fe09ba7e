/*
 * Reports the real current UTC time through ISystemClock, which HotkeyStateMachine reads to time
 * each hold.
 */
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Hotkey;

public sealed class SystemClock : ISystemClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
