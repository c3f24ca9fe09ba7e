using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Meeting;

/// <summary>
/// Placeholder IMeetingApiClient.
/// All operations are no-ops; GetStatusAsync immediately returns a complete result
/// so the processing pipeline can run end-to-end without a real backend.
/// </summary>
public sealed class NullMeetingApiClient : IMeetingApiClient
{
    /// <summary>
    /// Returns an empty meeting id because nothing is uploaded; progress is never reported.
    /// </summary>
    public Task<string> UploadAsync(
        MeetingUploadRequest request,
        IProgress<(long bytesSent, long totalBytes)>? progress = null,
        CancellationToken ct = default)
        => Task.FromResult(string.Empty);

    /// <summary>
    /// Echoes the given id back and always reports "complete", so callers polling for status stop
    /// after one call.
    /// </summary>
    public Task<MeetingResult> GetStatusAsync(string meetingId, CancellationToken ct = default)
        => Task.FromResult(new MeetingResult(
            Id: meetingId,
            Status: "complete",
            Title: "Meeting",
            Transcript: null,
            Notes: null,
            ErrorMessage: null));

    /// <summary>
    /// An empty list, never null, so callers can enumerate without a check.
    /// </summary>
    public Task<IReadOnlyList<MeetingSummary>> GetMeetingsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<MeetingSummary>>(Array.Empty<MeetingSummary>());

    public Task DeleteMeetingAsync(string meetingId, CancellationToken ct = default)
        => Task.CompletedTask;
}
