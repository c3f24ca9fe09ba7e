using System.Net.Http.Json;

namespace SyneRen.Core.Analytics;

/// <summary>
/// Sends product events to PostHog when POSTHOG_API_KEY is set; without it, does nothing. Events
/// carry a random id made once per run, never the user's identity.
/// </summary>
public static class PostHogClient
{
    private const string CaptureUrl = "https://us.i.posthog.com/capture/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly string DistinctId = Guid.NewGuid().ToString("N");

    /// <summary>Starts the post and returns at once; any failure is dropped, never thrown.</summary>
    public static void Capture(string eventName, Dictionary<string, object>? properties = null)
    {
        var apiKey = Environment.GetEnvironmentVariable("POSTHOG_API_KEY");
        if (string.IsNullOrWhiteSpace(apiKey)) return;
        _ = SendAsync(apiKey, eventName, properties);
    }

    private static async Task SendAsync(string apiKey, string eventName, Dictionary<string, object>? properties)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(CaptureUrl, new
            {
                api_key = apiKey,
                @event = eventName,
                distinct_id = DistinctId,
                properties = properties ?? new Dictionary<string, object>(),
            }).ConfigureAwait(false);
        }
        catch
        {
            // Analytics must never disturb the app.
        }
    }
}
