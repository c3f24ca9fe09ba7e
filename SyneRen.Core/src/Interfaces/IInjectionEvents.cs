/*
 * Carries the data for injection outcome events. On success it holds the target process and the
 * strategy used. On failure it holds the process, the window class and the strategies attempted,
 * the same fields a failure report holds.
 */
namespace SyneRen.Core.Interfaces;

public sealed class InjectionCompleteEventArgs : EventArgs
{
    public InjectionCompleteEventArgs(string processName, string strategyUsed)
    {
        ProcessName = processName;
        StrategyUsed = strategyUsed;
    }

    public string ProcessName { get; }
    public string StrategyUsed { get; }
}

public sealed class InjectionFailedEventArgs : EventArgs
{
    public InjectionFailedEventArgs(string processName, string windowClass, string[] strategiesTried)
    {
        ProcessName = processName;
        WindowClass = windowClass;
        StrategiesTried = strategiesTried;
    }

    public string ProcessName { get; }
    public string WindowClass { get; }
    public string[] StrategiesTried { get; }
}
