namespace SyneRen.Core.Meeting;

/// <summary>Which mode owns the microphone.</summary>
public enum AudioMode { Idle, Dictation, Meeting }
