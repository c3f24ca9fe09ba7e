/*
 * Renders the app's windows to PNG files for documentation, or runs a timed demo of the recording
 * overlay. Run starts a WPF Application whose Startup handler awaits CaptureAllAsync and then
 * shuts the app down. CaptureAllAsync builds each window around stub services that return fixed
 * data or do nothing, sets the state to show, and hands it to CaptureAsync. CaptureAsync shows the
 * window, waits for rendering, draws it into a bitmap at the chosen DPI, writes the PNG and closes
 * the window. RunDemo instead keeps one overlay open, fed by a synthetic level source, until a
 * dispatcher timer ends the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyneRen.Core.Audio;
using SyneRen.Core.Hotkey;
using SyneRen.Core.Injection;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Meeting;
using SyneRen.Core.Usage;
using SyneRen.Core.UI;
using SyneRen.WPF.Dashboard;
using SyneRen.WPF.Meeting;
using SyneRen.WPF.Overlay;
using SyneRen.WPF.Settings;
using SyneRen.WPF.UsageLimit;

namespace SyneRen.WPF.Screenshots;

/// <summary>
/// Runs doc-screenshot mode: boots the WPF app, constructs dashboard/settings/usage/meeting/overlay
/// windows with stub core services, renders each to PNG, then stops.
/// </summary>
internal static class ScreenshotRunner
{
    // ─── Entry point ──────────────────────────────────────────────────────────

    internal static void Run(string outputDir)
    {
        // CreateDirectory does nothing if the folder already exists, and it ensures the
        // File.Create calls in CaptureAsync have a folder to write into.
        Directory.CreateDirectory(outputDir);

        // Explicit shutdown is required because CaptureAsync closes each window after capture.
        // Under the default OnLastWindowClose mode, closing the first window would end the app
        // before the rest were rendered.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The theme is merged into application resources before any window is constructed, so
        // every window can resolve its brand resources.
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Themes/BrandTheme.xaml", UriKind.Absolute),
        });

        // The finally block shuts the app down even if a capture throws, so the app.Run call below
        // returns instead of waiting forever.
        app.Startup += async (_, _) =>
        {
            try
            {
                await CaptureAllAsync(outputDir);
            }
            finally
            {
                app.Shutdown();
            }
        };

        // app.Run blocks on the dispatcher loop until app.Shutdown is called from the Startup
        // handler.
        app.Run();
    }

    private static async Task CaptureAllAsync(string outputDir)
    {
        // 3 account states for dashboard, 1 each for others.
        var states = new[]
        {
            (new AccountInfo("demo.user@mail.example", "trial", 0, 2000, false, DateTimeOffset.UtcNow.AddDays(5), false), "dashboard-trial"),
            (new AccountInfo("demo.user@mail.example", "active", 1234, 2000, false, null, false), "dashboard-pro"),
            (new AccountInfo("demo.user@mail.example", "free", 1800, 2000, false, null, false), "dashboard-free"),
        };

        foreach (var (info, name) in states)
        {
            // Each account state gets its own view model whose stub account service returns that
            // state's AccountInfo.
            var vm = new DashboardViewModel(new StubAccountService(info), new SyneRen.Core.History.NullTranscriptionHistory(), new NullMeetingApiClient());
            // Refresh is awaited before the window is built, so the captured frame shows loaded
            // account data rather than an empty state.
            await vm.RefreshAsync(default);
            var win = new DashboardWindow(vm);
            await CaptureAsync(win, outputDir, name);
            // Disposal happens only after CaptureAsync has written the PNG and closed the window.
            vm.Dispose();
        }

        // Settings
        var settingsVm = new SettingsViewModel(new StubAuthService(), new CompatTable(), new HotkeyConfig { ComboKeys = new HashSet<int> { 0x5B, 0xA2 } });
        var settingsWin = new SettingsWindow(settingsVm);
        await CaptureAsync(settingsWin, outputDir, "settings");

        // Usage limit
        var usageWin = new UsageLimitWindow();
        await CaptureAsync(usageWin, outputDir, "usage-limit");

        // Meeting — pre-record window.
        var mvm = new StubMeetingViewModel();
        // The wrapper constructs a real MeetingViewModel from stub and null-logged dependencies.
        var meetingWin = new MeetingWindow(mvm.Vm);
        await CaptureAsync(meetingWin, outputDir, "meeting-prerecord");

        // Meeting — result notes window.
        var notesWin = new MeetingNotesWindow(new MeetingResult(
            Id: "stub-id",
            Status: "complete",
            Title: "Weekly sync",
            Transcript: "This was a productive meeting.\nKey points discussed.\nAction items assigned.",
            Notes: "## Summary\nA productive sync covering roadmap updates.\n\n## Action Items\n- Ship M11\n- Review CI\n\n## Decisions\nProceeding with meeting mode as designed."));
        await CaptureAsync(notesWin, outputDir, "meeting-notes");

        // Overlay — all four states.
        var overlayStates = new[]
        {
            (OverlayState.Recording, null, "overlay-recording", true),   // prefillWave for visible animation
            (OverlayState.Transcribing, null, "overlay-transcribing", false),
            (OverlayState.Success, null, "overlay-success", false),
            (OverlayState.Failure, new InjectionFailedEventArgs(
                processName: "notepad.exe",
                windowClass: "Edit",
                strategiesTried: new[] { "SendInput", "WmChar", "Clipboard" }), "overlay-failed", false),
        };

        // A fresh view model and window are created for each overlay state, so no state leaks into
        // the next capture.
        foreach (var (state, eventArgs, name, prefillWave) in overlayStates)
        {
            // With no audio capture there are no live levels, which is why Recording needs a
            // prefilled waveform.
            var overlayVm = new OverlayViewModel(new StubGlobalHook(), new StubInjectionEngine(), new NullCompatTableReporter(), audioCapture: null);
            var overlay = new OverlayWindow(overlayVm);
            // For the Recording state, pre-fill the waveform history so the PNG shows
            // a realistic alive shape instead of a flat-baseline.
            if (prefillWave) overlay.PreFillTestWaveform();
            // Failure passes the event args so the overlay can show the process, window class and
            // strategies tried; the other states pass null.
            overlay.SetState(state, eventArgs);
            // forceShow makes CaptureAsync call Show even when the overlay already reports
            // Visible.
            await CaptureAsync(overlay, outputDir, name, forceShow: true);
            overlayVm.Dispose();
        }

        // Overlay recording at 150% DPI (144 DPI).
        var overlayVm150 = new OverlayViewModel(new StubGlobalHook(), new StubInjectionEngine(), new NullCompatTableReporter(), audioCapture: null);
        var overlay150 = new OverlayWindow(overlayVm150);
        overlay150.PreFillTestWaveform();
        overlay150.SetState(OverlayState.Recording, null);
        // Forcing 144 DPI gives a scale of 1.5, so an overlay with an ActualWidth of 400 becomes a
        // 600-pixel-wide PNG regardless of the monitor's DPI.
        await CaptureAsync(overlay150, outputDir, "overlay-recording-150pct", forceShow: true, overrideDpi: 96 * 1.5);
        overlayVm150.Dispose();
    }

    /// <summary>
    /// Callers must invoke this on the UI thread of the running Application, because it uses
    /// Application.Current's dispatcher and closes the window when done.
    /// </summary>
    private static async Task CaptureAsync(Window window, string outputDir, string name, bool forceShow = false, double? overrideDpi = null)
    {
        // Show the window so it is laid out and rendered before capture.
        if (forceShow || window.Visibility != Visibility.Visible) window.Show();
        // Awaiting an empty action at Render priority yields until the dispatcher has processed
        // queued layout and render work. The window then has an ActualWidth and ActualHeight to
        // measure.
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        // Second render pass.
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

        // Without an override, the DPI comes from the monitor the window is shown on.
        var dpi = overrideDpi ?? VisualTreeHelper.GetDpi(window).PixelsPerInchX;
        var scale = dpi / 96.0;
        // The cast truncates. For example, an ActualWidth of 333.5 at scale 1.25 gives 416.875,
        // which becomes 416 pixels.
        var width = (int)(window.ActualWidth * scale);
        var height = (int)(window.ActualHeight * scale);
        // RenderTargetBitmap rejects zero dimensions, so a window that laid out at zero size still
        // yields a 1-pixel bitmap.
        var bmp = new RenderTargetBitmap(Math.Max(1, width), Math.Max(1, height), dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(window);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites any existing PNG with the same name, and the using declaration
        // closes the file when the method returns.
        using var stream = File.Create(Path.Combine(outputDir, $"{name}.png"));
        encoder.Save(stream);
        // Each window is closed after capture and never reused.
        window.Close();
    }

    // ─── RunDemo ──────────────────────────────────────────────────────────────

    internal static void RunDemo(int seconds)
    {
        // The same explicit shutdown mode and theme setup as Run, so closing the overlay does not
        // end the app before the timer does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Themes/BrandTheme.xaml", UriKind.Absolute),
        });

        app.Startup += (_, _) =>
        {
            // The synthetic capture is passed to the overlay view model so its level events
            // animate the waveform.
            var demoCapture = new DemoAudioCapture();
            var overlayVm = new OverlayViewModel(new StubGlobalHook(), new StubInjectionEngine(), new NullCompatTableReporter(), audioCapture: demoCapture);
            var overlayWin = new OverlayWindow(overlayVm);
            overlayWin.SetState(OverlayState.Recording, null);
            overlayWin.ShowOverlay();

            // Level events begin only after the overlay has been shown.
            demoCapture.Start();

            // DispatcherTimer ticks on the UI thread, which lets the tick close the window and
            // shut down the app directly.
            var exitTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            // Stopping the timer inside its own tick prevents a second tick from closing and
            // shutting down again.
            exitTimer.Tick += (_, _) =>
            {
                demoCapture.Stop();
                exitTimer.Stop();
                overlayWin.Close();
                app.Shutdown();
            };
            exitTimer.Start();
        };

        app.Run();
    }

    // ─── Stubs ────────────────────────────────────────────────────────────────

    private sealed class StubMeetingViewModel
    {
        /// <summary>
        /// This is the view model passed to MeetingWindow.
        /// </summary>
        public MeetingViewModel Vm { get; }

        public StubMeetingViewModel()
        {
            var mic = new MicCapture(Microsoft.Extensions.Logging.Abstractions.NullLogger<MicCapture>.Instance);
            var loopback = new LoopbackCapture(Microsoft.Extensions.Logging.Abstractions.NullLogger<LoopbackCapture>.Instance);
            // The account stub reports an active account, so the meeting window renders as usable.
            Vm = new MeetingViewModel(
                mic,
                loopback,
                new StubMeetingApiClient(),
                new AudioSessionManager(),
                new StubGlobalHook(),
                new StubConflictDialogService(),
                new StubAccountService(new AccountInfo("stub@mail.example", "active", 0, int.MaxValue, false, null, false)),
                new StubStreamingTranscriber());
        }

        /// <summary>No-op streaming transcriber for render-only use.</summary>
        private sealed class StubStreamingTranscriber : IStreamingTranscriber
        {
            /// <summary>
            /// The transcriber reports that it is never connected, and ConnectAsync always returns
            /// false.
            /// </summary>
            public bool IsConnected => false;
            /// <summary>
            /// The empty accessors discard subscriptions, so handlers are never stored or invoked.
            /// </summary>
            public event EventHandler<SyneRen.Core.Relay.StreamingTranscriptEvent>? TranscriptReceived { add { } remove { } }
            public event EventHandler<string>? StreamError { add { } remove { } }
            public Task<bool> ConnectAsync(string language, CancellationToken ct = default) => Task.FromResult(false);
            public Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken ct = default) => Task.CompletedTask;
            public Task EndStreamAsync(CancellationToken ct = default) => Task.CompletedTask;
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }

        private sealed class StubMeetingApiClient : IMeetingApiClient
        {
            /// <summary>
            /// Uploads always yield the same id, status queries always report complete, and the
            /// meeting list is empty.
            /// </summary>
            public Task<string> UploadAsync(MeetingUploadRequest request, IProgress<(long bytesSent, long totalBytes)>? progress = null, CancellationToken ct = default) => Task.FromResult("stub-meeting-id");
            public Task<MeetingResult> GetStatusAsync(string meetingId, CancellationToken ct = default) => Task.FromResult(new MeetingResult(meetingId, "complete", "Meeting"));
            public Task<IReadOnlyList<MeetingSummary>> GetMeetingsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<MeetingSummary>>(Array.Empty<MeetingSummary>());
            public Task DeleteMeetingAsync(string meetingId, CancellationToken ct = default) => Task.CompletedTask;
        }

        private sealed class StubConflictDialogService : IConflictDialogService
        {
            /// <summary>
            /// Both confirmation prompts always answer false without showing anything.
            /// </summary>
            public Task<bool> ConfirmStopDictationAsync(CancellationToken ct = default) => Task.FromResult(false);
            public Task<bool> ConfirmAbandonUploadAsync(CancellationToken ct = default) => Task.FromResult(false);
        }
    }

    private sealed class StubAccountService : IAccountService
    {
        private readonly AccountInfo _info;
        public StubAccountService(AccountInfo info) => _info = info;
        /// <summary>
        /// Every call returns the same AccountInfo passed to the constructor.
        /// </summary>
        public Task<AccountInfo?> GetAccountInfoAsync(CancellationToken ct = default) => Task.FromResult<AccountInfo?>(_info);
    }

    /// <summary>
    /// The service always reports a signed-in user. Each call returns a new session that expires
    /// one hour after that call.
    /// </summary>
    private sealed class StubAuthService : IAuthService
    {
        public bool IsAuthenticated => true;
        public bool NeedsReAuth => false;
        public event EventHandler? ReAuthRequired { add { } remove { } }
        public Task<AuthSession> GetSessionAsync() => Task.FromResult(new AuthSession("demo.user@mail.example", "stub-jwt", DateTimeOffset.UtcNow.AddHours(1)));
        public Task RequestOtpAsync(string email, CancellationToken ct = default) => Task.CompletedTask;
        public Task<AuthSession> VerifyOtpAsync(string email, string otp, CancellationToken ct = default) => Task.FromResult(new AuthSession(email, "stub-jwt", DateTimeOffset.UtcNow.AddHours(1)));
        public Task<AuthSession?> TryRefreshAsync(CancellationToken ct = default) => Task.FromResult<AuthSession?>(new AuthSession("demo.user@mail.example", "stub-jwt", DateTimeOffset.UtcNow.AddHours(1)));
        public Task InvalidateSessionAsync() => Task.CompletedTask;
        public Task SignOutAsync() => Task.CompletedTask;
        public Task<string?> GetStoredEmailAsync() => Task.FromResult<string?>("demo.user@mail.example");
    }

    private sealed class StubGlobalHook : IGlobalHook
    {
        /// <summary>
        /// The state is fixed at Idle, and none of the declared events is raised in this class.
        /// </summary>
        public HotkeyState State => HotkeyState.Idle;
        public event EventHandler<nint>? RecordingStarted;
        public event EventHandler? RecordingStopped;
        public event EventHandler<InjectionCompleteEventArgs>? InjectionComplete;
        public event EventHandler<string>? TranscriptionError;
        public event EventHandler? RecordingCancelled;
        public void Install() { }
        public void Uninstall() { }
        public void NotifyInjectionComplete(string processName = "", string strategyUsed = "") { }
        public void NotifyTranscriptionError(string message) { }
        public void Cancel() { }
        public void Dispose() { }
    }

    private sealed class StubInjectionEngine : IInjectionEngine
    {
        public event EventHandler<InjectionFailedEventArgs>? InjectionFailed;
        /// <summary>
        /// Injection always reports success with the strategy name "Stub", and InjectionFailed is
        /// never raised.
        /// </summary>
        public Task<InjectionResult> InjectAsync(string text, nint targetHwnd, CancellationToken ct = default)
            => Task.FromResult(InjectionResult.Ok("Stub"));
    }

    /// <summary>
    /// Synthetic IAudioCapture that emits a noisy level stream every 20 ms for the demo overlay.
    /// </summary>
    private sealed class DemoAudioCapture : IAudioCapture
    {
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so LevelChanged fires off
        /// the UI thread every 20 ms.
        /// </summary>
        private readonly System.Timers.Timer _timer = new(20) { AutoReset = true };
        private readonly Random _rng = new();
        private double _phase;
        private double _level;

        /// <summary>
        /// IsCapturing mirrors whether the timer is running.
        /// </summary>
        public bool IsCapturing => _timer.Enabled;
        public bool IsReconnecting => false;
        public double Level => _level;
        public string? LastOpenError => null;

        /// <summary>
        /// Only LevelChanged is raised; no audio bytes are produced.
        /// </summary>
        public event EventHandler<byte[]>? DataAvailable;
        public event EventHandler<double>? LevelChanged;

        public void Start()
        {
            _timer.Elapsed += (_, _) =>
            {
                // Phase grows 0.18 per tick, so the sine argument grows 0.072 per tick. Because
                // |sin| repeats every π, the envelope cycles about every 44 ticks, roughly 0.87 s.
                _phase += 0.18;
                // Composite: slow sine envelope + high-frequency jitter + occasional spike.
                double sine = 0.05 + Math.Abs(Math.Sin(_phase * 0.4)) * 0.15;
                // Jitter falls in the range -0.03 to just under 0.03.
                double jitter = (_rng.NextDouble() - 0.5) * 0.06;
                // On about 4% of ticks, a spike of up to 0.55 is added.
                double spike = _rng.NextDouble() < 0.04 ? _rng.NextDouble() * 0.55 : 0.0;
                // With these constants, the sum stays between about 0.02 and 0.78, inside the
                // clamp range.
                _level = Math.Clamp(sine + jitter + spike, 0.0, 1.0);
                LevelChanged?.Invoke(this, _level);
            };
            _timer.Start();
        }

        /// <summary>
        /// Stop halts ticks but leaves the Elapsed handler attached.
        /// </summary>
        public void Stop() => _timer.Stop();

        public void Dispose()
        {
            // The timer is stopped before disposal so no further ticks run.
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
