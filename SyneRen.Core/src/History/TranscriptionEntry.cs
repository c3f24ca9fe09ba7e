namespace SyneRen.Core.History;

public sealed record TranscriptionEntry(DateTimeOffset Timestamp, string Text, int Words);
