using SyneRen.Core.Interfaces;

namespace SyneRen.Core.History;

/// <summary>Keeps nothing and reads empty (the screenshot runner's stand-in).</summary>
public sealed class NullTranscriptionHistory : ITranscriptionHistory
{
    public Task AppendAsync(TranscriptionEntry entry) => Task.CompletedTask;

    public Task<IReadOnlyList<TranscriptionEntry>> GetRecentAsync(int count) =>
        Task.FromResult<IReadOnlyList<TranscriptionEntry>>(Array.Empty<TranscriptionEntry>());
}
