namespace SyneRen.Core.Interfaces;

/// <summary>Asks the user to settle a conflict between meeting mode and dictation.</summary>
public interface IConflictDialogService
{
    Task<bool> ConfirmStopDictationAsync(CancellationToken ct = default);
    Task<bool> ConfirmAbandonUploadAsync(CancellationToken ct = default);
}
