/*
 * Defines compatibility rules as JSON-bound data. Each entry pairs a match pattern with the name
 * of an injection strategy to force, and it can test itself against a window's process name, class
 * and title. A separate record carries what a failure report needs.
 */
using System.Text.Json.Serialization;

namespace SyneRen.Core.Injection;

public sealed class CompatEntry
{
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("match")] public required CompatMatch Match { get; init; }
    [JsonPropertyName("strategy")] public required string Strategy { get; init; }
    [JsonPropertyName("notes")] public string? Notes { get; init; }

    /// <summary>
    /// Every criterion that is set must hold, and null criteria are skipped, so an entry with none
    /// set matches any window. Process and class must match whole, and the title by substring, all
    /// ignoring case: "Inbox" matches the title "Mail - INBOX".
    /// </summary>
    public bool Matches(string processName, string windowClass, string title)
    {
        if (Match.ProcessName is not null &&
            !processName.Equals(Match.ProcessName, StringComparison.OrdinalIgnoreCase))
            return false;

        if (Match.ClassName is not null &&
            !windowClass.Equals(Match.ClassName, StringComparison.OrdinalIgnoreCase))
            return false;

        if (Match.TitleContains is not null &&
            !title.Contains(Match.TitleContains, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }
}

public sealed class CompatMatch
{
    [JsonPropertyName("process_name")] public string? ProcessName { get; init; }
    [JsonPropertyName("class_name")] public string? ClassName { get; init; }
    [JsonPropertyName("title_contains")] public string? TitleContains { get; init; }
}

/// <summary>What "Report this app" sends: the app that refused the text and what was tried.</summary>
public sealed record AppProfile(string ProcessName, string WindowClass, string[] StrategiesTried);
