namespace SyneRen.Core.Meeting;

/// <summary>
/// Tracks which mode currently owns the microphone.
/// </summary>
public sealed class AudioSessionManager
{
    private readonly object _lock = new();
    private AudioMode _current = AudioMode.Idle;

    public AudioMode CurrentMode { get { lock (_lock) return _current; } }

    /// <summary>
    /// Tries to acquire the microphone for <paramref name="mode"/>. True if granted,
    /// false if the other mode is already owning it.
    /// </summary>
    public bool Request(AudioMode mode, out AudioMode conflictingMode)
    {
        lock (_lock)
        {
            // The current owner may request again; grants are not counted, so a single Release
            // frees it.
            if (_current == AudioMode.Idle || _current == mode)
            {
                _current = mode;
                conflictingMode = AudioMode.Idle;
                return true;
            }
            conflictingMode = _current;
            return false;
        }
    }

    public void Release(AudioMode mode)
    {
        lock (_lock)
        {
            // A mode that does not hold the microphone cannot release it; the call does nothing.
            if (_current == mode) _current = AudioMode.Idle;
        }
    }
}
