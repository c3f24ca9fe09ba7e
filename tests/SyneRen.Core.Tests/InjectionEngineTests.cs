/*
 * Checks InjectionEngine's strategy order and fallback using scripted fake strategies. Each fake
 * logs its name to _calls and succeeds, fails or throws as the test decides. The engine gets the
 * compat table, a fixed focus tracker, the four named strategies followed by NullStrategy, and a
 * clipboard writer that appends to _clipboard. Tests can therefore see which strategies ran and
 * whether the text was left on the clipboard.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SyneRen.Core.Injection;
using SyneRen.Core.Injection.Strategies;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Tests;

public class InjectionEngineTests
{
    private sealed class FakeFocus : IFocusTracker
    {
        public nint GetForegroundWindow() => 42;
        public string GetProcessName(nint hwnd) => "notepad.exe";
        public string GetClassName(nint hwnd) => "Notepad";
        public string GetWindowTitle(nint hwnd) => "Untitled - Notepad";
    }

    private sealed class FakeStrategy(string name, List<string> calls, Func<bool> inject) : InjectionStrategy
    {
        public override string Name => name;
        /// <summary>
        /// The call is logged before the outcome, so a throwing strategy is still recorded.
        /// </summary>
        public override bool Inject(string text, nint hwnd) { calls.Add(name); return inject(); }
    }

    private readonly List<string> _calls = new();
    private readonly List<string> _clipboard = new();
    private readonly CompatTable _compat = new();

    /// <summary>The engine as the app wires it, with fakes for the Win32 strategies.</summary>
    private InjectionEngine Engine(Func<string, bool> outcome) => new(_compat, new FakeFocus(),
        new[] { "SendInput", "WmChar", "EditMsg", "Clipboard" }
            .Select(n => (InjectionStrategy)new FakeStrategy(n, _calls, () => outcome(n)))
            .Append(new NullStrategy()).ToArray(),
        _clipboard.Add, NullLogger<InjectionEngine>.Instance);

    [Fact]
    public async Task Falls_back_until_a_strategy_inserts_the_text()
    {
        var engine = Engine(n => n == "WmChar");
        InjectionFailedEventArgs? failed = null;
        engine.InjectionFailed += (_, e) => failed = e;

        var result = await engine.InjectAsync("hello", 42);

        Assert.Equal(new InjectionResult(InjectionOutcome.Success, "notepad.exe", "WmChar"), result);
        // The engine stops at the first success; strategies after it are never tried.
        Assert.Equal(new[] { "SendInput", "WmChar" }, _calls);
        Assert.Null(failed);
        Assert.Empty(_clipboard);
    }

    [Fact]
    public async Task A_user_entry_forcing_Clipboard_is_the_only_strategy_tried()
    {
        // The process name is upper case while the focus tracker reports lower case, so the match
        // the test expects ignores case.
        _compat.AddUserEntry(new CompatEntry { Match = new CompatMatch { ProcessName = "NOTEPAD.EXE" }, Strategy = "Clipboard" });

        var result = await Engine(_ => true).InjectAsync("hello", 42);

        Assert.Equal("Clipboard", result.StrategyUsed);
        Assert.Equal(new[] { "Clipboard" }, _calls);
    }

    [Fact]
    public async Task When_all_fail_or_throw_the_text_is_left_on_the_clipboard_and_the_failure_reported()
    {
        // SendInput throws and the rest return false. The throw counts as a failure, and the
        // remaining strategies still run.
        var engine = Engine(n => n == "SendInput" ? throw new InvalidOperationException() : false);
        InjectionFailedEventArgs? failed = null;
        engine.InjectionFailed += (_, e) => failed = e;

        var result = await engine.InjectAsync("hello", 42);

        Assert.Equal(new InjectionResult(InjectionOutcome.Failed, "notepad.exe", ""), result);
        // The expected list holds the four named strategies and not NullStrategy.
        Assert.Equal(new[] { "SendInput", "WmChar", "EditMsg", "Clipboard" }, failed!.StrategiesTried);
        Assert.Equal(("notepad.exe", "Notepad"), (failed.ProcessName, failed.WindowClass));
        // Once every strategy fails, the text reaches the clipboard writer exactly once.
        Assert.Equal(new[] { "hello" }, _clipboard);
    }
}
