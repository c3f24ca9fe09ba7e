/*
 * Uploads a meeting recording, reporting bytes sent against the total bytes, and lists meetings,
 * fetches one with its results, or deletes one by its id.
 */
using SyneRen.Core.Meeting;

namespace SyneRen.Core.Interfaces;

public interface IMeetingApiClient
{
    Task<string> UploadAsync(
        MeetingUploadRequest request,
        IProgress<(long bytesSent, long totalBytes)>? progress = null,
        CancellationToken ct = default);
    Task<MeetingResult> GetStatusAsync(string meetingId, CancellationToken ct = default);
    Task<IReadOnlyList<MeetingSummary>> GetMeetingsAsync(CancellationToken ct = default);
    Task DeleteMeetingAsync(string meetingId, CancellationToken ct = default);
}
