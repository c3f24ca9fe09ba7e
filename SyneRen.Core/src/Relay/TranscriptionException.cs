/*
 * Plain exception with a message and an optional inner exception kept as its cause.
 */
namespace SyneRen.Core.Relay;

public class TranscriptionException : Exception
{
    public TranscriptionException(string message, Exception? inner = null) : base(message, inner) { }
}
