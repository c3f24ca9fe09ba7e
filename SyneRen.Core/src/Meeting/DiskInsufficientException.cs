namespace SyneRen.Core.Meeting;

/// <summary>
/// Thrown when there is not enough free disk space to save a meeting.
/// </summary>
public sealed class DiskInsufficientException : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception or free-space figures are attached.
    /// </summary>
    public DiskInsufficientException(string message) : base(message) { }
}
