using System.Text.Json;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.History;

/// <summary>
/// Keeps the dictations, oldest first, in history.json in the SyneRen application-data folder
/// (where config.json lives). A missing or unreadable file reads as empty.
/// </summary>
public sealed class JsonTranscriptionHistory : ITranscriptionHistory
{
    private readonly string _path;
    // Serialises the read-modify-write of the file between concurrent appends and reads.
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonTranscriptionHistory()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyneRen")) { }

    internal JsonTranscriptionHistory(string folder) => _path = Path.Combine(folder, "history.json");

    public async Task AppendAsync(TranscriptionEntry entry)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync().ConfigureAwait(false);
            entries.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(entries)).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    public async Task<IReadOnlyList<TranscriptionEntry>> GetRecentAsync(int count)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync().ConfigureAwait(false);
            return Enumerable.Reverse(entries).Take(count).ToList();
        }
        finally { _lock.Release(); }
    }

    private async Task<List<TranscriptionEntry>> ReadAsync()
    {
        try
        {
            await using var file = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<List<TranscriptionEntry>>(file).ConfigureAwait(false) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
}
