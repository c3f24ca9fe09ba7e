using Microsoft.Extensions.Logging;
using SyneRen.Core.Injection.Strategies;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Injection;

/// <summary>
/// Puts a transcript into the window that had focus at key-down: the strategy CompatTable forces
/// for that window, or else SendInput, WmChar, EditMsg and Clipboard in turn until one succeeds.
/// </summary>
public sealed class InjectionEngine : IInjectionEngine
{
    private readonly CompatTable _compat;
    private readonly IFocusTracker _focus;
    private readonly IReadOnlyList<InjectionStrategy> _strategies;
    private readonly Action<string> _leaveOnClipboard;
    private readonly ILogger<InjectionEngine> _log;

    public event EventHandler<InjectionFailedEventArgs>? InjectionFailed;

    public InjectionEngine(CompatTable compat, IFocusTracker focus, SendInputStrategy sendInput,
        WmCharStrategy wmChar, EditMsgStrategy editMsg, ClipboardStrategy clipboard, NullStrategy none,
        ILogger<InjectionEngine> log)
        : this(compat, focus, new InjectionStrategy[] { sendInput, wmChar, editMsg, clipboard, none },
            text => clipboard.SetText(text), log)
    {
    }

    /// <summary>
    /// <paramref name="strategies"/> are in fallback order; a NullStrategy among them runs only when
    /// forced. <paramref name="leaveOnClipboard"/> receives the text when every strategy failed.
    /// </summary>
    internal InjectionEngine(CompatTable compat, IFocusTracker focus, IReadOnlyList<InjectionStrategy> strategies,
        Action<string> leaveOnClipboard, ILogger<InjectionEngine> log)
    {
        _compat = compat;
        _focus = focus;
        _strategies = strategies;
        _leaveOnClipboard = leaveOnClipboard;
        _log = log;
    }

    public Task<InjectionResult> InjectAsync(string text, nint targetHwnd, CancellationToken ct = default)
    {
        string process = _focus.GetProcessName(targetHwnd);
        string windowClass = _focus.GetClassName(targetHwnd);
        string? forcedName = _compat.FindForcedStrategy(process, windowClass, _focus.GetWindowTitle(targetHwnd));
        // A forced name that no strategy carries is ignored, so the usual order still runs.
        var forced = _strategies.FirstOrDefault(s => s.Name.Equals(forcedName, StringComparison.OrdinalIgnoreCase));
        var chain = forced is not null ? new[] { forced } : _strategies.Where(s => s is not NullStrategy);

        var tried = new List<string>();
        foreach (var strategy in chain)
        {
            tried.Add(strategy.Name);
            if (TryInject(strategy, text, targetHwnd))
                return Task.FromResult(InjectionResult.Ok(strategy.Name, process));
        }

        _log.LogWarning("Injection failed in {Process} ({Class}) after {Strategies}",
            process, windowClass, string.Join(",", tried));
        _leaveOnClipboard(text);
        InjectionFailed?.Invoke(this, new InjectionFailedEventArgs(process, windowClass, tried.ToArray()));
        return Task.FromResult(InjectionResult.Failed(process));
    }

    private bool TryInject(InjectionStrategy strategy, string text, nint hwnd)
    {
        try
        {
            return strategy.Inject(text, hwnd);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Injection strategy {Strategy} threw", strategy.Name);
            return false;
        }
    }
}
