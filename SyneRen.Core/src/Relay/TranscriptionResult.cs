/*
 * The transcript with its word count, and the usage counters the server returns after an
 * increment.
 */
namespace SyneRen.Core.Relay;

public sealed record TranscriptionResult(string Transcript, int Words);

public sealed record UsageResponse(int WordsUsed, int? WordLimit, bool LimitReached);
