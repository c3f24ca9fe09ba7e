using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SyneRen.Core.History;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Meeting;
using SyneRen.Core.Usage;

namespace SyneRen.Core.UI;

/// <summary>
/// The dashboard's account, recent dictations and meetings. Awaits keep the caller's context, so
/// when called from the UI thread the collections change on it. PropertyChanged is posted to the
/// creating context when raised from another thread.
/// </summary>
public sealed class DashboardViewModel : INotifyPropertyChanged, IDisposable
{
    private const int RecentCount = 20;

    private readonly IAccountService _account;
    private readonly ITranscriptionHistory _history;
    private readonly IMeetingApiClient _meetings;
    private readonly CancellationTokenSource _disposed = new();
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private string _email = "";
    private string _planText = "";
    private string _usageText = "";
    private string _accountNote = "";
    private string _errorText = "";

    public DashboardViewModel(IAccountService account, ITranscriptionHistory history, IMeetingApiClient meetings)
    {
        _account = account;
        _history = history;
        _meetings = meetings;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Email { get => _email; private set => Set(ref _email, value); }
    /// <summary>"Trial — N days left", "Pro" or "Free"; another status is shown as it is.</summary>
    public string PlanText { get => _planText; private set => Set(ref _planText, value); }
    /// <summary>Words used against the plan's word limit.</summary>
    public string UsageText { get => _usageText; private set => Set(ref _usageText, value); }
    /// <summary>Why dictation is refused (blocked account, trial used up); empty otherwise.</summary>
    public string AccountNote { get => _accountNote; private set => Set(ref _accountNote, value); }
    /// <summary>One line per part that failed to load in the last refresh; empty when all loaded.</summary>
    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }

    public ObservableCollection<TranscriptionEntry> RecentDictations { get; } = new();
    public ObservableCollection<MeetingSummary> Meetings { get; } = new();

    /// <summary>
    /// Loads the account, the recent dictations and the meetings; a part that fails adds a line to
    /// ErrorText and the others still load. Cancelled by the token or by Dispose, it throws
    /// OperationCanceledException.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposed.Token);
        var token = cts.Token;
        var errors = new List<string>();

        try
        {
            ShowAccount(await _account.GetAccountInfoAsync(token));
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            errors.Add("Couldn't load your account.");
        }

        try
        {
            var recent = await _history.GetRecentAsync(RecentCount);
            RecentDictations.Clear();
            foreach (var entry in recent) RecentDictations.Add(entry);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            errors.Add("Couldn't load your recent dictations.");
        }

        try
        {
            var meetings = await _meetings.GetMeetingsAsync(token);
            Meetings.Clear();
            foreach (var meeting in meetings) Meetings.Add(meeting);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            errors.Add("Couldn't load your meetings.");
        }

        token.ThrowIfCancellationRequested();
        ErrorText = string.Join(Environment.NewLine, errors);
    }

    /// <summary>The meeting with its transcript and notes, for MeetingNotesWindow. Failures propagate.</summary>
    public Task<MeetingResult> OpenMeetingAsync(MeetingSummary summary) =>
        _meetings.GetStatusAsync(summary.Id, _disposed.Token);

    /// <summary>Deletes the meeting on the server, then drops its row. Failures propagate and keep the row.</summary>
    public async Task DeleteMeetingAsync(MeetingSummary summary)
    {
        await _meetings.DeleteMeetingAsync(summary.Id, _disposed.Token);
        Meetings.Remove(summary);
    }

    public void Dispose() => _disposed.Cancel();

    private void ShowAccount(AccountInfo? info)
    {
        if (info is null) return;
        Email = info.Email;
        PlanText = info.Status switch
        {
            "trial" => info.ExpiresAt is { } expires ? $"Trial — {DaysLeft(expires)}" : "Trial",
            "active" => "Pro",
            "free" => "Free",
            _ => info.Status,
        };
        UsageText = $"{info.WordsUsed:N0} of {info.WordLimit:N0} words used";
        AccountNote = info.IsBlocked ? "This account is blocked. Contact support to restore it."
            : info.TrialExhausted ? "Your trial has ended. Upgrade to keep dictating."
            : "";
    }

    /// <summary>Whole days rounded up, so a trial ending later today still shows "1 day left".</summary>
    private static string DaysLeft(DateTimeOffset expiresAt)
    {
        var days = Math.Max(0, (int)Math.Ceiling((expiresAt - DateTimeOffset.UtcNow).TotalDays));
        return days == 1 ? "1 day left" : $"{days} days left";
    }

    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        field = value;
        var args = new PropertyChangedEventArgs(name);
        if (_context is null || SynchronizationContext.Current == _context) PropertyChanged?.Invoke(this, args);
        else _context.Post(_ => PropertyChanged?.Invoke(this, args), null);
    }
}
