/*
 * Carries one piece of transcript text and a flag saying whether it is final.
 */
namespace SyneRen.Core.Relay;

public sealed record StreamingTranscriptEvent(string Text, bool IsFinal);
