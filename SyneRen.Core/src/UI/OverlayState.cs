/*
 * Two enums hold the states OverlayViewModel and TrayViewModel report to their windows.
 */
namespace SyneRen.Core.UI;

/// <summary>
/// Hidden follows a dismiss or a cancelled recording.
/// </summary>
public enum OverlayState { Hidden, Recording, Transcribing, Success, Failure }

public enum TrayState { Idle, Recording, Transcribing, Error }
