/*
 * Implements IUsageClient without recording anything, so callers can await usage updates that
 * complete at once.
 */
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Relay
{
    /// <summary>
    /// No-op IUsageClient. Always returns a zero-usage response.
    /// </summary>
    public sealed class NullUsageClient : IUsageClient
    {
        /// <summary>
        /// Ignores the word count and the token; each call returns a new zero-usage response.
        /// </summary>
        public Task<UsageResponse> IncrementWordsAsync(int words, CancellationToken ct = default) =>
            Task.FromResult(new UsageResponse(0, null, false));

        public Task<UsageResponse> IncrementMeetingSecsAsync(int seconds, CancellationToken ct = default) =>
            Task.FromResult(new UsageResponse(0, null, false));
    }
}
