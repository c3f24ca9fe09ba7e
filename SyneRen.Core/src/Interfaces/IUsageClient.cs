/*
 * Adds dictated words or meeting seconds to the account's usage and returns the updated counters
 * with the limit state.
 */
using SyneRen.Core.Relay;

namespace SyneRen.Core.Interfaces;

public interface IUsageClient
{
    Task<UsageResponse> IncrementWordsAsync(int words, CancellationToken ct = default);
    Task<UsageResponse> IncrementMeetingSecsAsync(int seconds, CancellationToken ct = default);
}
