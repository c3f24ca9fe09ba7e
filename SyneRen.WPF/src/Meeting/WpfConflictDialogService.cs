using System.Windows;
using SyneRen.Core.Interfaces;

namespace SyneRen.WPF.Meeting;

/// <summary>Asks meeting-mode conflicts as Yes/No message boxes on the UI dispatcher.</summary>
public sealed class WpfConflictDialogService : IConflictDialogService
{
    public Task<bool> ConfirmStopDictationAsync(CancellationToken ct = default) =>
        AskAsync("A dictation is using the microphone. Stop it and start recording the meeting?");

    public Task<bool> ConfirmAbandonUploadAsync(CancellationToken ct = default) =>
        AskAsync("The meeting is still uploading. Cancel the upload and close? The recording stays on disk.");

    /// <summary>
    /// InvokeAsync runs the box on the UI thread, so this can be called from any thread. The task
    /// completes only when the user answers: Yes gives true and No gives false.
    /// </summary>
    private static Task<bool> AskAsync(string question) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
            MessageBox.Show(question, "SyneRen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        .Task;
}
