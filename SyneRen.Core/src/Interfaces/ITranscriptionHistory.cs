using SyneRen.Core.History;

namespace SyneRen.Core.Interfaces;

public interface ITranscriptionHistory
{
    Task AppendAsync(TranscriptionEntry entry);
    /// <summary>The newest entries first, at most <paramref name="count"/>.</summary>
    Task<IReadOnlyList<TranscriptionEntry>> GetRecentAsync(int count);
}
