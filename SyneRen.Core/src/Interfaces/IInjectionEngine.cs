/*
 * Inserts a transcript into a given window, raising InjectionFailed when no strategy succeeds.
 */
using SyneRen.Core.Injection;

namespace SyneRen.Core.Interfaces;

public interface IInjectionEngine
{
    event EventHandler<InjectionFailedEventArgs>? InjectionFailed;
    Task<InjectionResult> InjectAsync(string text, nint targetHwnd, CancellationToken ct = default);
}
