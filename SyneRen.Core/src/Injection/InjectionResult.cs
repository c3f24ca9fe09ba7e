/*
 * Records how an injection ended: InjectionEngine returns Ok with the strategy that inserted the
 * text, or Failed with an empty strategy name.
 */
namespace SyneRen.Core.Injection;

public enum InjectionOutcome { Success, Failed }

public sealed record InjectionResult(InjectionOutcome Outcome, string ProcessName, string StrategyUsed)
{
    public static InjectionResult Ok(string strategyUsed, string processName = "") =>
        new(InjectionOutcome.Success, processName, strategyUsed);

    public static InjectionResult Failed(string processName) => new(InjectionOutcome.Failed, processName, "");
}
