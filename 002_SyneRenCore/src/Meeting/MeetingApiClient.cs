using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneRen.Core.Auth;

namespace SyneRen.Core.Meeting;

// ── DTOs ──────────────────────────────────────────────────────────────────────

public sealed record MeetingUploadRequest(
    string FilePath,
    long FileSizeBytes,
    string? Title,
    string? TemplateSlug,
    int DurationSecs);

public sealed record MeetingResult(
    string Id,
    string Status,       // "processing" | "complete" | "failed"
    string? Title,
    string? Transcript,
    string? Notes,
    string? ErrorMessage);

public sealed record MeetingSummary(
    string Id,
    string? Title,
    DateTimeOffset StartedAt,
    int DurationSecs,
    string Status,       // "processing" | "complete" | "failed"
    string? Template,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Whitespace-only titles count as missing.
    /// </summary>
    public string TitleLabel => string.IsNullOrWhiteSpace(Title) ? "Untitled meeting" : Title;
    /// <summary>
    /// Converts to this machine's time zone, and day and month names follow the current culture.
    /// </summary>
    public string TimeLabel => StartedAt.LocalDateTime.ToString("ddd d MMM, HH:mm");
    public string DurationLabel
    {
        get
        {
            var ts = TimeSpan.FromSeconds(DurationSecs);
            // The hours form drops seconds: 3725 s gives "1h 2m", while 125 s gives "2m 05s".
            return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes}m" : $"{ts.Minutes}m {ts.Seconds:00}s";
        }
    }
    /// <summary>
    /// An unrecognised status is shown as its raw string.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "complete"   => "Ready",
        "processing" => "Processing…",
        "failed"     => "Failed",
        _            => Status,
    };
}

public sealed class MeetingApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
