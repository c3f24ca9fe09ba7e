/*
 * Tests the UI view models against the shared fakes. The overlay and tray follow events raised on
 * FakeHook and FakeInjection. The settings view model persists hotkeys and compat entries as JSON
 * in a temporary directory. The dashboard combines account, history and meeting data that the real
 * AccountService and MeetingApiClient fetch through FakeHttp. State events are collected in the
 * order raised, so whole sequences can be compared.
 */
using System.Net;
using System.Text.Json;
using SyneRen.Core.History;
using SyneRen.Core.Hotkey;
using SyneRen.Core.Injection;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Meeting;
using SyneRen.Core.UI;
using SyneRen.Core.Usage;

namespace SyneRen.Core.Tests;

public sealed class ViewModelTests : IDisposable
{
    /// <summary>
    /// The directory is created at once, so Dispose always has a directory to delete.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("syneren-vm").FullName;
    private readonly FakeHook _hook = new();
    private readonly FakeInjection _injection = new();
    private readonly Reporter _reporter = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private (OverlayViewModel Vm, List<OverlayState> States) Overlay()
    {
        var vm = new OverlayViewModel(_hook, _injection, _reporter, new FakeCapture());
        var states = new List<OverlayState>();
        vm.StateChanged += (_, s) => states.Add(s);
        return (vm, states);
    }

    [Fact]
    public void Overlay_follows_a_dictation_to_success()
    {
        var (_, states) = Overlay();
        _hook.Start(1);
        _hook.Stop();
        _hook.NotifyInjectionComplete("notepad.exe", "SendInput");
        Assert.Equal(new[] { OverlayState.Recording, OverlayState.Transcribing, OverlayState.Success }, states);
    }

    [Fact]
    public async Task Overlay_failure_stays_until_reported_and_sends_the_profile()
    {
        var (vm, states) = Overlay();
        // The injection failure is raised before the completion, and the overlay must still end in
        // Failure.
        _injection.Fail(new InjectionFailedEventArgs("game.exe", "GameWnd", new[] { "SendInput", "Clipboard" }));
        _hook.NotifyInjectionComplete("game.exe", "Clipboard");
        Assert.Equal(OverlayState.Failure, states.Last());

        // Reporting sends the profile taken from the failure event, then hides the overlay.
        await vm.ReportThisAppAsync();
        var sent = Assert.Single(_reporter.Sent);
        Assert.Equal(("game.exe", "GameWnd", "SendInput,Clipboard"), (sent.ProcessName, sent.WindowClass, string.Join(",", sent.StrategiesTried)));
        Assert.Equal(OverlayState.Hidden, states.Last());
    }

    [Fact]
    public void Overlay_transcription_error_message_is_the_first_strategy()
    {
        var (vm, states) = Overlay();
        // A transcription error has no process, so the overlay uses an empty process name and puts
        // the message first in StrategiesTried.
        _hook.NotifyTranscriptionError("No speech detected");
        Assert.Equal(OverlayState.Failure, states.Last());
        Assert.Equal("", vm.FailureDetails!.ProcessName);
        Assert.Equal("No speech detected", vm.FailureDetails.StrategiesTried[0]);
    }

    [Fact]
    public void Tray_states_and_tooltip()
    {
        var vm = new TrayViewModel(_hook);
        var states = new List<TrayState>();
        vm.StateChanged += (_, s) => states.Add(s);
        _hook.Start(1);
        _hook.Stop();
        _hook.NotifyTranscriptionError("Mic is silent");
        Assert.Contains("Mic is silent", vm.Tooltip);
        _hook.NotifyInjectionComplete("notepad.exe", "SendInput");
        // Cancel raises RecordingCancelled, which maps to Idle again, so Idle appears twice. By
        // then the earlier error text is gone from the tooltip.
        _hook.Cancel();
        Assert.Equal(new[] { TrayState.Recording, TrayState.Transcribing, TrayState.Error, TrayState.Idle, TrayState.Idle }, states);
        Assert.DoesNotContain("Mic", vm.Tooltip);
    }

    [Fact]
    public void Settings_hotkey_needs_two_keys_and_is_written_in_config_shape()
    {
        var config = new HotkeyConfig();
        var vm = new SettingsViewModel(new FakeAuth(), new CompatTable(), config, _dir);
        var path = Path.Combine(_dir, "config.json");

        vm.StartCapture();
        // A single key is rejected: capture ends, nothing is written and the default combo stays.
        vm.CommitNewHotkey(new HashSet<int> { 0x41 });
        Assert.False(vm.IsCapturing);
        Assert.False(File.Exists(path));
        Assert.Equal(new HashSet<int> { 0xA2, 0x5B }, config.ComboKeys);

        vm.StartCapture();
        // Two keys are accepted. They are written under hotkey_vk_codes, and the same set is
        // applied to the shared config.
        vm.CommitNewHotkey(new HashSet<int> { 0xA3, 0x41 });
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var keys = doc.RootElement.GetProperty("hotkey_vk_codes").EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
        Assert.Equal(new HashSet<int> { 0xA3, 0x41 }, keys);
        Assert.Equal(keys, config.ComboKeys);
    }

    [Fact]
    public void Settings_user_entry_survives_a_restart_and_can_be_removed()
    {
        var first = new SettingsViewModel(new FakeAuth(), new CompatTable(), new HotkeyConfig(), _dir)
        {
            NewProcessName = "game.exe",
            NewStrategy = "WmChar",
        };
        // AddEntry persists the entry in the directory, and the second view model loads it into a
        // fresh table when it is constructed.
        first.AddEntry();

        var table = new CompatTable();
        var vm = new SettingsViewModel(new FakeAuth(), table, new HotkeyConfig(), _dir);
        Assert.Equal("WmChar", table.FindForcedStrategy("game.exe", "", ""));
        vm.RemoveEntry(Assert.Single(vm.UserEntries));

        Assert.Empty(vm.UserEntries);
        Assert.Null(table.FindForcedStrategy("game.exe", "", ""));
        // A third instance reading the same directory finds nothing, which shows the removal was
        // persisted.
        Assert.Empty(new SettingsViewModel(new FakeAuth(), new CompatTable(), new HotkeyConfig(), _dir).UserEntries);
    }

    private static (DashboardViewModel Vm, FakeHttp Http) Dashboard(HttpStatusCode meStatus, string me = "{}")
    {
        var http = new FakeHttp();
        // Routes by path: the account endpoint gets the test's body and status, and the meeting
        // list gets one meeting with id m1. Anything else, including the DELETE, gets 204.
        http.Respond = r => r.RequestUri!.AbsolutePath switch
        {
            "/api/v1/auth/me" => FakeHttp.Json(me, meStatus),
            "/api/v1/meetings" => FakeHttp.Json("""{"items":[{"id":"m1","title":"Sync","started_at":"2030-01-01T10:00:00Z","duration_secs":60,"status":"complete","template":null,"created_at":"2030-01-01T10:01:00Z"}],"total":1,"limit":20,"offset":0}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NoContent),
        };
        var auth = new FakeAuth();
        return (new DashboardViewModel(new AccountService(http, auth), new History(), new MeetingApiClient(http, auth)), http);
    }

    [Theory]
    [InlineData("trial", 5, "Trial — 5 days left")]
    [InlineData("active", null, "Pro")]
    [InlineData("free", null, "Free")]
    public async Task Dashboard_shows_plan_and_usage(string status, int? days, string plan)
    {
        // Formatted with the round-trip O specifier. An expiry five days ahead is expected to read
        // as 5 days left.
        var expires = days is null ? "null" : $"\"{DateTimeOffset.UtcNow.AddDays(days.Value):O}\"";
        var (vm, _) = Dashboard(HttpStatusCode.OK,
            $$"""{"email":"a@mail.example","status":"{{status}}","words_used":120,"word_limit":500,"trial_exhausted":false,"expires_at":{{expires}},"is_blocked":false}""");
        await vm.RefreshAsync(default);

        Assert.Equal(("a@mail.example", plan, "120 of 500 words used", ""), (vm.Email, vm.PlanText, vm.UsageText, vm.ErrorText));
        Assert.Equal("hello", Assert.Single(vm.RecentDictations).Text);
    }

    [Fact]
    public async Task Dashboard_account_failure_still_lists_meetings_and_delete_drops_the_row()
    {
        // A 500 from the account endpoint only sets an error about the account; the meeting list
        // still loads.
        var (vm, http) = Dashboard(HttpStatusCode.InternalServerError);
        await vm.RefreshAsync(default);
        Assert.Contains("account", vm.ErrorText);

        await vm.DeleteMeetingAsync(Assert.Single(vm.Meetings));
        Assert.Empty(vm.Meetings);
        // Deleting sends DELETE to the meeting's path and drops the row locally.
        Assert.Contains(http.Requests, r => r.Request.Method == HttpMethod.Delete && r.Request.RequestUri!.AbsolutePath == "/api/v1/meetings/m1");
    }

    private sealed class Reporter : ICompatTableReporter
    {
        public List<AppProfile> Sent { get; } = new();
        public Task ReportFailureAsync(AppProfile profile, CancellationToken ct = default) { Sent.Add(profile); return Task.CompletedTask; }
    }

    private sealed class History : ITranscriptionHistory
    {
        public Task AppendAsync(TranscriptionEntry entry) => Task.CompletedTask;
        /// <summary>
        /// Returns the same single entry whatever count is asked for.
        /// </summary>
        public Task<IReadOnlyList<TranscriptionEntry>> GetRecentAsync(int count) =>
            Task.FromResult<IReadOnlyList<TranscriptionEntry>>(new[] { new TranscriptionEntry(DateTimeOffset.UtcNow, "hello", 1) });
    }
}
