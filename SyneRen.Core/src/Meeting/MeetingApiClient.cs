/*
 * Defines the records that carry meeting data to callers and a client that talks to the meeting
 * HTTP API to upload a WAV recording, read one meeting's status, list meetings and delete one.
 * Every call first asks the auth service for a session, throws a 401 MeetingApiException if there
 * is none, then builds a fresh named HttpClient and sends the session's JWT as a Bearer token.
 * Only the upload path retries, once, after a 401, by invalidating the session and starting over.
 * The status call turns the server's structured notes JSON into Markdown through the private
 * helpers at the end of the class.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Meeting;

// ── DTOs ──────────────────────────────────────────────────────────────────────

public sealed record MeetingUploadRequest(
    string FilePath,
    long FileSizeBytes,
    string? Title,
    string? TemplateSlug,
    int DurationSecs);

/// <summary>
/// When built by GetStatusAsync, Notes holds the Markdown produced by NotesToMarkdown rather than
/// raw JSON, and ErrorMessage is left null.
/// </summary>
public sealed record MeetingResult(
    string Id,
    string Status,       // "processing" | "complete" | "failed"
    string? Title,
    string? Transcript = null,
    string? Notes = null,
    string? ErrorMessage = null);

public sealed record MeetingSummary(
    string Id,
    string? Title,
    DateTimeOffset StartedAt,
    int DurationSecs,
    string Status,       // "processing" | "complete" | "failed"
    string? Template,
    DateTimeOffset CreatedAt)
{
    public string TitleLabel => string.IsNullOrWhiteSpace(Title) ? "Untitled meeting" : Title;
    /// <summary>
    /// Converts to the machine's local time zone, then formats as abbreviated weekday, unpadded
    /// day, abbreviated month and 24-hour time.
    /// </summary>
    public string TimeLabel => StartedAt.LocalDateTime.ToString("ddd d MMM, HH:mm");
    public string DurationLabel
    {
        get
        {
            // 3725 seconds gives TotalHours of about 1.03, so this shows "1h 2m" and drops the
            // seconds; 125 seconds is under an hour and shows "2m 05s", with only seconds
            // zero-padded.
            var ts = TimeSpan.FromSeconds(DurationSecs);
            return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes}m" : $"{ts.Minutes}m {ts.Seconds:00}s";
        }
    }
    /// <summary>
    /// Any status outside the three known values is shown as the raw server string.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "complete"   => "Ready",
        "processing" => "Processing…",
        "failed"     => "Failed",
        _            => Status,
    };
}

/// <summary>
/// Carries the HTTP status code; 401 is also used locally when no session exists, before any
/// request is sent.
/// </summary>
public sealed class MeetingApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

/// <summary>
/// Typed client for the meeting REST API.
/// Handles WAV upload with byte-level progress reporting.
/// </summary>
public sealed class MeetingApiClient : IMeetingApiClient, IDisposable
{
    /// <summary>
    /// Clients are created per call under the name "syneren"; since all request URIs here are
    /// relative, that named client needs a BaseAddress or SendAsync will throw.
    /// </summary>
    private readonly IHttpClientFactory _factory;
    private readonly IAuthService _auth;

    public MeetingApiClient(IHttpClientFactory factory, IAuthService auth)
    {
        _factory = factory;
        _auth    = auth;
    }

    /// <summary>
    /// Resolves to the meeting id the server returns; progress totals come from
    /// request.FileSizeBytes, not from the file's actual length.
    /// </summary>
    public Task<string> UploadAsync(
        MeetingUploadRequest request,
        IProgress<(long bytesSent, long totalBytes)>? progress = null,
        CancellationToken ct = default)
        => SendUploadAsync(request, progress, ct, retryOn401: true);

    private async Task<string> SendUploadAsync(
        MeetingUploadRequest request,
        IProgress<(long bytesSent, long totalBytes)>? progress,
        CancellationToken ct,
        bool retryOn401)
    {
        // A missing session fails fast here, so no file is opened and no request is sent.
        var session = (await _auth.GetSessionAsync().ConfigureAwait(false))
            ?? throw new MeetingApiException(401, "Session expired — please sign in again.");

        using var http = _factory.CreateClient("syneren");
        // The file is opened inside each attempt, so a retry after 401 reads the stream again from
        // the start.
        await using var file = new FileStream(
            request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 4096, useAsync: true);

        // Adapts the stream's running byte count into the (sent, total) tuple the caller asked
        // for; with no caller progress, nothing is reported.
        var byteProgress = progress is null
            ? null
            : new Progress<long>(sent => progress.Report((sent, request.FileSizeBytes)));

        // Wrap the stream so HttpClient can call us back as bytes are sent
        var content = new ProgressStreamContent(file, request.FileSizeBytes, byteProgress);
        content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");

        using var multipart = new MultipartFormDataContent();
        // The server receives the WAV under the form field "audio" with the file's bare name.
        multipart.Add(content, "audio", Path.GetFileName(request.FilePath));

        // A null or blank slug omits the query string; otherwise the slug is URI-escaped so spaces
        // or ampersands cannot break the query.
        var endpoint = string.IsNullOrWhiteSpace(request.TemplateSlug)
            ? "/api/v1/meetings/process"
            : $"/api/v1/meetings/process?template={Uri.EscapeDataString(request.TemplateSlug)}";

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
        req.Content = multipart;
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Jwt);
        // ResponseHeadersRead returns as soon as headers arrive; the body is read below while resp
        // is still undisposed.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                   .ConfigureAwait(false);

        // On the first 401 the cached session is invalidated and the whole upload is rerun with
        // retryOn401 false, so GetSessionAsync can supply a new token; a second 401 throws instead
        // of looping.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            if (!retryOn401)
                throw new MeetingApiException(401, "Session expired — please sign in again.");
            await _auth.InvalidateSessionAsync().ConfigureAwait(false);
            return await SendUploadAsync(request, progress, ct, retryOn401: false).ConfigureAwait(false);
        }

        // Any other failure surfaces the raw response body as the exception message.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new MeetingApiException((int)resp.StatusCode, body);
        }

        var result = await resp.Content.ReadFromJsonAsync<MeetingCreateResponse>(ct).ConfigureAwait(false);
        // A JSON null body leaves result null, and this dereference then throws
        // NullReferenceException.
        return result!.MeetingId;
    }

    // ── Query ──────────────────────────────────────────────────────────────

    public async Task<MeetingResult> GetStatusAsync(string meetingId, CancellationToken ct = default)
    {
        // Unlike the upload, this call does not retry after a 401.
        var session = (await _auth.GetSessionAsync().ConfigureAwait(false))
            ?? throw new MeetingApiException(401, "Session expired — please sign in again.");

        using var http = _factory.CreateClient("syneren");
        using var req  = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/meetings/{meetingId}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Jwt);

        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // Failure here throws HttpRequestException from the framework, not MeetingApiException, so
        // callers catching only MeetingApiException will not see it.
        resp.EnsureSuccessStatusCode();

        var status = await resp.Content.ReadFromJsonAsync<MeetingStatusResponse>(ct).ConfigureAwait(false);
        return new MeetingResult(
            Id:         status!.Id,
            Status:     status.Status,
            Title:      status.Title,
            Transcript: status.Transcript,
            Notes:      NotesToMarkdown(status.Notes),
            ErrorMessage: null);
    }

    public async Task<IReadOnlyList<MeetingSummary>> GetMeetingsAsync(CancellationToken ct = default)
    {
        var session = (await _auth.GetSessionAsync().ConfigureAwait(false))
            ?? throw new MeetingApiException(401, "Session expired — please sign in again.");

        using var http = _factory.CreateClient("syneren");
        using var req  = new HttpRequestMessage(HttpMethod.Get, "/api/v1/meetings");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Jwt);

        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new MeetingApiException((int)resp.StatusCode, body);
        }

        var list = await resp.Content.ReadFromJsonAsync<MeetingListResponse>(ct).ConfigureAwait(false);
        // A null body or a missing "items" property yields an empty list rather than an error.
        if (list?.Items is null) return Array.Empty<MeetingSummary>();

        // ToList materializes the mapping so the result does not depend on the deserialized
        // response afterwards.
        return list.Items.Select(m => new MeetingSummary(
            m.Id, m.Title, m.StartedAt, m.DurationSecs, m.Status, m.Template, m.CreatedAt)).ToList();
    }

    public async Task DeleteMeetingAsync(string meetingId, CancellationToken ct = default)
    {
        var session = (await _auth.GetSessionAsync().ConfigureAwait(false))
            ?? throw new MeetingApiException(401, "Session expired — please sign in again.");

        using var http = _factory.CreateClient("syneren");
        using var req  = new HttpRequestMessage(HttpMethod.Delete, $"/api/v1/meetings/{meetingId}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Jwt);

        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new MeetingApiException((int)resp.StatusCode, body);
        }
    }

    /// <summary>
    /// HttpClient instances come from the factory and are disposed per call, so there is nothing to
    /// release here.
    /// </summary>
    public void Dispose() { /* nothing owned directly */ }

    // ── Helpers ────────────────────────────────────────────────────────────

    /// <summary>
    /// Convert the "notes" JSON object returned by the server into a Markdown string.
    /// Structure: { summary, action_items: string[], decisions: string[], key_topics: string[], attendees: string[] }
    /// </summary>
    private static string? NotesToMarkdown(JsonElement? notesJson)
    {
        // Null notes, or notes that are an array, string or other non-object, give no Markdown at
        // all.
        if (notesJson == null || notesJson.Value.ValueKind != JsonValueKind.Object)
            return null;

        var el = notesJson.Value;
        var sb = new StringBuilder();

        // Summary
        AppendSection(sb, "Summary", GetJsonString(el, "summary"));

        // Action Items
        AppendSection(sb, "Action Items", GetJsonArray(el, "action_items"));

        // Decisions
        AppendSection(sb, "Decisions", GetJsonArray(el, "decisions"));

        // Key Topics
        AppendSection(sb, "Key Topics", GetJsonArray(el, "key_topics"));

        // Attendees
        AppendSection(sb, "Attendees", GetJsonArray(el, "attendees"));

        // With every section empty the result is null, not an empty string; for summary "Quick
        // sync" and action items ["A","B"] the result is "## Summary\nQuick sync\n## Action
        // Items\n• A\n• B".
        return sb.Length > 0 ? sb.ToString().TrimEnd() : null;
    }

    private static void AppendSection(StringBuilder sb, string heading, string? content)
    {
        // Blank content skips the section entirely, heading included.
        if (string.IsNullOrWhiteSpace(content)) return;
        // Content is appended without a trailing newline, so this newline ends the previous
        // section's last line before the next heading; sections are not separated by a blank line.
        if (sb.Length > 0) sb.AppendLine();
        sb.AppendLine($"## {heading}");
        sb.Append(content);
    }

    private static string? GetJsonString(JsonElement obj, string key)
    {
        // A key whose value is a number, boolean or JSON null is treated as absent.
        if (obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString();
        return null;
    }

    private static string? GetJsonArray(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        // Non-string elements are skipped silently and each remaining string becomes a "• "
        // bullet, one per line.
        var items = arr.EnumerateArray()
                       .Where(e => e.ValueKind == JsonValueKind.String)
                       .Select(e => "• " + e.GetString())
                       .ToList();
        // An array with no string elements returns null, so AppendSection omits that heading.
        return items.Count > 0 ? string.Join('\n', items) : null;
    }

    // ── Wire types ────────────────────────────────────────────────────────

    private sealed record MeetingCreateResponse(
        [property: JsonPropertyName("meeting_id")] string MeetingId,
        [property: JsonPropertyName("status")]     string Status);

    /// <summary>
    /// Notes is kept as a raw JsonElement so any shape deserializes, and NotesToMarkdown checks its
    /// kind before reading it.
    /// </summary>
    private sealed record MeetingStatusResponse(
        [property: JsonPropertyName("id")]         string Id,
        [property: JsonPropertyName("status")]     string Status,
        [property: JsonPropertyName("title")]      string Title,
        [property: JsonPropertyName("transcript")] string Transcript,
        [property: JsonPropertyName("notes")]      JsonElement? Notes);

    /// <summary>
    /// If the server omits "items", Items deserializes as null, which GetMeetingsAsync turns into
    /// an empty list.
    /// </summary>
    private sealed record MeetingListResponse(
        [property: JsonPropertyName("items")]  List<MeetingListItem> Items,
        [property: JsonPropertyName("total")]  int Total,
        [property: JsonPropertyName("limit")]  int Limit,
        [property: JsonPropertyName("offset")] int Offset);

    /// <summary>
    /// The started_at and created_at values are parsed as DateTimeOffset, keeping the server's
    /// offset until TimeLabel converts to local time.
    /// </summary>
    private sealed record MeetingListItem(
        [property: JsonPropertyName("id")]           string Id,
        [property: JsonPropertyName("title")]        string Title,
        [property: JsonPropertyName("started_at")]   DateTimeOffset StartedAt,
        [property: JsonPropertyName("duration_secs")] int DurationSecs,
        [property: JsonPropertyName("status")]       string Status,
        [property: JsonPropertyName("template")]     string Template,
        [property: JsonPropertyName("created_at")]   DateTimeOffset CreatedAt);
}
