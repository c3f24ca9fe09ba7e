/*
 * Picks the injection strategy to force for a window by searching three layers of entries in
 * priority order: user, then server, then built-in defaults. The first matching entry wins. The
 * server and user layers are replaced wholesale from JSON documents holding an entries array, and
 * the user layer can also be edited one process at a time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneRen.Core.Injection;

public sealed class CompatTable
{
    /// <summary>
    /// Keys are read regardless of case, and null properties are left out only when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public CompatEntry[] Bundled { get; private set; } = BundledDefaults();
    public CompatEntry[] Server { get; set; } = Array.Empty<CompatEntry>();
    public CompatEntry[] User { get; set; } = Array.Empty<CompatEntry>();

    /// <summary>
    /// Returns the first match's strategy, or null when no layer matches, so within a layer earlier
    /// entries shadow later ones.
    /// </summary>
    public string? FindForcedStrategy(string processName, string windowClass, string title)
    {
        // User layer first (highest priority)
        foreach (var entry in User)
            if (entry.Matches(processName, windowClass, title))
                return entry.Strategy;

        // Then server layer
        foreach (var entry in Server)
            if (entry.Matches(processName, windowClass, title))
                return entry.Strategy;

        // Then bundled defaults
        foreach (var entry in Bundled)
            if (entry.Matches(processName, windowClass, title))
                return entry.Strategy;

        return null;
    }

    public void LoadServerLayer(string json)
    {
        var doc = JsonSerializer.Deserialize<CompatTableDoc>(json, JsonOpts);
        // A null document or a null entries value leaves the layer empty rather than null.
        // Malformed JSON throws before this assignment, so the previous layer stays.
        Server = doc?.Entries ?? Array.Empty<CompatEntry>();
    }

    public void LoadUserLayer(string json)
    {
        var doc = JsonSerializer.Deserialize<CompatTableDoc>(json, JsonOpts);
        User = doc?.Entries ?? Array.Empty<CompatEntry>();
    }

    /// <summary>
    /// Removes any user entry for the same process name, ignoring case, and puts the new entry
    /// first so it wins within the layer. A new entry without a process name removes nothing,
    /// because the comparison is never true.
    /// </summary>
    public void AddUserEntry(CompatEntry entry)
    {
        var list = User.ToList();
        list.RemoveAll(e => e.Match.ProcessName?.Equals(entry.Match.ProcessName, StringComparison.OrdinalIgnoreCase) == true);
        list.Insert(0, entry);
        User = list.ToArray();
    }

    public void RemoveUserEntry(string processName)
    {
        // Drops user entries whose process name equals the argument, ignoring case; entries
        // without a process name are kept.
        User = User.Where(e => !processName.Equals(e.Match.ProcessName, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private static CompatEntry[] BundledDefaults() => new[]
    {
        new CompatEntry
        {
            Id = "wt-unicode-bug",
            Match = new CompatMatch { ProcessName = "WindowsTerminal.exe" },
            Strategy = "Clipboard",
            Notes = "KEYEVENTF_UNICODE garbles surrogates (Terminal bug #12977)",
        },
        new CompatEntry
        {
            Id = "cmd",
            Match = new CompatMatch { ProcessName = "cmd.exe" },
            Strategy = "Clipboard",
            Notes = "WM_CHAR unreliable; QuickEdit must be on for Ctrl+V",
        },
        new CompatEntry
        {
            Id = "pwsh",
            Match = new CompatMatch { ProcessName = "powershell.exe" },
            Strategy = "Clipboard",
        },
        new CompatEntry
        {
            Id = "rdp",
            Match = new CompatMatch { ProcessName = "mstsc.exe" },
            Strategy = "Clipboard",
            Notes = "RDP — SendInput goes to local shell, not remote session",
        },
        new CompatEntry
        {
            Id = "emacs",
            Match = new CompatMatch { ClassName = "Emacs" },
            Strategy = "Clipboard",
        },
        new CompatEntry
        {
            Id = "teams-edge",
            Match = new CompatMatch { ProcessName = "msedge.exe", TitleContains = "Teams" },
            Strategy = "Clipboard",
            Notes = "Teams web in Edge blocks UIA injection",
        },
    };

    /// <summary>
    /// Shape of a layer document: a version number and the entries array.
    /// </summary>
    private sealed class CompatTableDoc
    {
        [JsonPropertyName("version")] public int Version { get; init; }
        [JsonPropertyName("entries")] public CompatEntry[] Entries { get; init; } = Array.Empty<CompatEntry>();
    }
}
