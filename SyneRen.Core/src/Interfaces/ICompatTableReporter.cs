/*
 * Reports a failed app profile, with an implementation that ignores the profile and returns an
 * already completed task.
 */
namespace SyneRen.Core.Interfaces;

using SyneRen.Core.Injection;

public interface ICompatTableReporter
{
    Task ReportFailureAsync(AppProfile profile, CancellationToken ct = default);
}

public sealed class NullCompatTableReporter : ICompatTableReporter
{
    public Task ReportFailureAsync(AppProfile profile, CancellationToken ct = default) => Task.CompletedTask;
}
