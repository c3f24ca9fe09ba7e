/*
 * Starts and shuts down the desktop app around a service container that must be assigned to
 * Services before startup. OnStartup optionally starts Sentry error reporting, begins a background
 * update check and wires tray, dictation and hook events to windows and PostHog analytics. It then
 * requires a session, showing onboarding if there is none, before it installs the global hotkey
 * hook and modifier watchdog. OnExit applies any update that has already downloaded, then disposes
 * the registered services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SyneRen.Core.Interfaces;
using SyneRen.Core.UI;
using SyneRen.WPF.Dashboard;
using SyneRen.Core.Relay;
using SyneRen.WPF.Meeting;
using SyneRen.WPF.Onboarding;
using SyneRen.WPF.Overlay;
using SyneRen.WPF.Settings;
using SyneRen.WPF.UsageLimit;
using SyneRen.WPF.Tray;
using Velopack;

namespace SyneRen.WPF;

public partial class App : Application
{
    /// <summary>
    /// Assigned outside this class. OnStartup does nothing beyond the base call while it is null,
    /// and OnExit tolerates null.
    /// </summary>
    internal static IServiceProvider? Services { get; set; }

    /// <summary>
    /// This field and _pendingUpdate are set together, only after an update has fully downloaded.
    /// OnExit applies the update only when both are non-null.
    /// </summary>
    private static UpdateManager? _updateMgr;
    private static UpdateInfo? _pendingUpdate;

    public App()
    {
        InitializeComponent();

        // Any exception on the UI thread is reported, shown to the user and marked handled, so
        // WPF's default crash path is skipped. The app then shuts down with exit code 1.
        DispatcherUnhandledException += (_, e) =>
        {
            Sentry.SentrySdk.CaptureException(e.Exception);
            MessageBox.Show(
                $"SyneRen encountered an unexpected error and needs to close.\n\n{e.Exception.GetType().Name}: {e.Exception.Message}",
                "SyneRen Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            e.Handled = true;
            Shutdown(1);
        };

        // Faulted tasks that nobody awaited are reported and marked observed, and the app keeps
        // running.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Sentry.SentrySdk.CaptureException(e.Exception);
            e.SetObserved();
        };
    }

    private IDisposable? _sentryHandle;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Without a container no service can be resolved, so startup stops here.
        if (Services == null) return;

        // Sentry — initialize before anything else
        var dsn = Environment.GetEnvironmentVariable("SENTRY_DSN");
        // Reporting is on only when SENTRY_DSN is set and not blank. Otherwise _sentryHandle stays
        // null and the injection reporting below is never subscribed.
        if (!string.IsNullOrWhiteSpace(dsn))
        {
            _sentryHandle = Sentry.SentrySdk.Init(options =>
            {
                options.Dsn         = dsn;
                options.Environment = "production";
                // Each event is scrubbed before it is sent. The message is replaced by a new
                // SentryMessage holding only the scrubbed formatted text, and every non-null
                // exception value is scrubbed in place.
                options.SetBeforeSend((evt, _) =>
                {
                    if (evt.Message?.Formatted is { } msg)
                        evt.Message = new Sentry.SentryMessage { Formatted = Core.Logging.ScrubbingLogger.Scrub(msg) };

                    if (evt.SentryExceptions != null)
                        foreach (var ex in evt.SentryExceptions)
                            if (ex.Value != null)
                                ex.Value = Core.Logging.ScrubbingLogger.Scrub(ex.Value);

                    return evt;
                });
            });

            // Report injection failures and successes as Sentry breadcrumbs / events
            var injEngine = Services.GetRequiredService<IInjectionEngine>();
            var hk        = Services.GetRequiredService<IGlobalHook>();
            injEngine.InjectionFailed += (_, args) =>
                Sentry.SentrySdk.CaptureMessage(
                    $"Injection failed — process={args.ProcessName} class={args.WindowClass} strategies=[{string.Join(",", args.StrategiesTried)}]",
                    Sentry.SentryLevel.Warning);
            hk.InjectionComplete += (_, args) =>
                Sentry.SentrySdk.AddBreadcrumb(
                    $"Injected into {args.ProcessName}",
                    "injection",
                    data: new Dictionary<string, string>
                    {
                        ["strategy"] = args.StrategyUsed,
                        ["process"]  = args.ProcessName
                    },
                    level: Sentry.BreadcrumbLevel.Info);
        }

        // Fire-and-forget: startup continues while the check runs in the background.
        _ = CheckForUpdatesAsync();

        Core.Analytics.PostHogClient.Capture("app_start");

        var trayCtrl  = Services.GetRequiredService<TrayController>();
        var overlay   = Services.GetRequiredService<OverlayWindow>();
        var auth      = Services.GetRequiredService<IAuthService>();
        var relay     = Services.GetRequiredService<DictationCoordinator>();
        var dashboardVm       = Services.GetRequiredService<DashboardViewModel>();
        var settingsVm        = Services.GetRequiredService<SettingsViewModel>();
        var meetingVm         = Services.GetRequiredService<MeetingViewModel>();

        trayCtrl.QuitRequested     += (_, _) => Shutdown();
        trayCtrl.DashboardRequested += (_, _) => ShowDashboard(dashboardVm, meetingVm);
        trayCtrl.MeetingRequested  += (_, _) => ShowMeeting(meetingVm);
        trayCtrl.SettingsRequested += (_, _) => ShowSettings(settingsVm, auth);
        // The result of onboarding is ignored here, so cancelling it leaves the app running while
        // signed out.
        trayCtrl.SignOutRequested  += async (_, _) =>
        {
            await auth.SignOutAsync();
            await ShowOnboardingAsync(auth, reAuth: false);
        };

        relay.TranscriptionFailed += (_, reason) =>
        {
            Core.Analytics.PostHogClient.Capture("transcription_failed",
                new Dictionary<string, object> { ["reason"] = reason });

            // Only the "upgrade_required" reason opens the modal limit window. Dispatcher.Invoke
            // runs it on the UI thread and blocks the raising thread until the dialog closes.
            if (reason == "upgrade_required")
                Dispatcher.Invoke(() => new UsageLimitWindow().ShowDialog());
        };

        // This subscription is independent of the Sentry one above, so completions reach analytics
        // even when Sentry is off.
        Services.GetRequiredService<IGlobalHook>().InjectionComplete += (_, args) =>
        {
            Core.Analytics.PostHogClient.Capture("dictation_completed",
                new Dictionary<string, object> { ["strategy"] = args.StrategyUsed });
        };

        // Hide overlay on startup
        overlay.HideOverlay();

        // Auth gate — show onboarding if not signed in
        var session = await auth.GetSessionAsync();
        // With no session, declining onboarding shuts the app down before the hook or watchdog are
        // started.
        if (session == null)
        {
            var success = await ShowOnboardingAsync(auth, reAuth: false);
            if (!success) { Shutdown(); return; }
            Core.Analytics.PostHogClient.Capture("sign_in",
                new Dictionary<string, object> { ["flow"] = "onboarding" });
        }
        else
        {
            Core.Analytics.PostHogClient.Capture("session_resumed");
        }

        // Start hotkey hook and modifier watchdog
        Services.GetRequiredService<IGlobalHook>().Install();
        // These start only after the auth gate passes. ReAuthRequired is hooked afterwards and
        // queues onboarding on the dispatcher without waiting for it.
        Services.GetRequiredService<IModifierWatchdog>().Start();

        // Show onboarding again when re-authentication is required.
        auth.ReAuthRequired += (_, _) =>
            Dispatcher.BeginInvoke(new Func<Task<bool>>(async () => await ShowOnboardingAsync(auth, reAuth: true)));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A downloaded update is applied before the disposals below.
        if (_pendingUpdate != null && _updateMgr != null)
            _updateMgr.ApplyUpdatesAndRestart(_pendingUpdate);

        // GetService returns null for unregistered types, so each disposal is skipped when that
        // service is absent. The hook is resolved by its concrete GlobalHook type here.
        Services?.GetService<DictationCoordinator>()?.Dispose();
        Services?.GetService<Core.Hotkey.GlobalHook>()?.Dispose();
        Services?.GetService<Core.Audio.MicCapture>()?.Dispose();
        Services?.GetService<Core.Audio.LoopbackCapture>()?.Dispose();
        Services?.GetService<IModifierWatchdog>()?.Dispose();
        Services?.GetService<MeetingViewModel>()?.Dispose();
        Services?.GetService<TrayController>()?.Dispose();
        Services?.GetService<OverlayViewModel>()?.Dispose();
        Services?.GetService<TrayViewModel>()?.Dispose();
        _sentryHandle?.Dispose();
        base.OnExit(e);
    }

    private static async Task CheckForUpdatesAsync()
    {
        try
        {
            // Waits five seconds so the check does not compete with startup work.
            await Task.Delay(TimeSpan.FromSeconds(5));
            var mgr = new UpdateManager(
                "https://updates.example");
            // When the app was not installed through the update framework, there is nothing to
            // update.
            if (!mgr.IsInstalled) return;
            var update = await mgr.CheckForUpdatesAsync();
            if (update is null) return;
            await mgr.DownloadUpdatesAsync(update);
            // These fields are stored only after the download succeeds, so OnExit never applies a
            // partial update. Any exception in this method is discarded.
            _updateMgr    = mgr;
            _pendingUpdate = update;
            var version = update.TargetFullRelease.Version.ToString();
            // Application.Current can be null late in shutdown, and the null-conditional call then
            // skips the notification.
            Application.Current?.Dispatcher.Invoke(() =>
                Services?.GetService<ITrayController>()?.ShowUpdateNotification(version));
        }
        catch { }
    }

    /// <summary>
    /// Only one dashboard is kept: an open one is brought forward instead of creating a second
    /// window.
    /// </summary>
    private static void ShowDashboard(DashboardViewModel vm, MeetingViewModel meetingVm)
    {
        var existing = Application.Current.Windows.OfType<DashboardWindow>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        var win = new DashboardWindow(vm);
        // A dashboard's meeting request goes through ShowMeeting, so it reuses any meeting window
        // that is already open.
        win.MeetingRequested += (_, _) => ShowMeeting(meetingVm);
        win.Show();
    }

    private static void ShowMeeting(MeetingViewModel vm)
    {
        var existing = Application.Current.Windows.OfType<MeetingWindow>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        new MeetingWindow(vm).Show();
    }

    private void ShowSettings(SettingsViewModel vm, IAuthService auth)
    {
        var existing = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        var settingsWnd = new SettingsWindow(vm);
        // Keeping the handler in a variable lets Closed remove this exact delegate. The shared
        // SettingsViewModel then no longer calls into a window that has already closed.
        EventHandler? onSignedOut = null;
        onSignedOut = async (_, _) =>
        {
            // Close settings, then show onboarding again
            settingsWnd.Close();
            await ShowOnboardingAsync(auth, reAuth: false);
        };
        vm.SignedOut += onSignedOut;
        settingsWnd.Closed += (_, _) => vm.SignedOut -= onSignedOut;

        settingsWnd.Show();
    }

    private async Task<bool> ShowOnboardingAsync(IAuthService auth, bool reAuth)
    {
        // The stored email is loaded only for re-authentication, and a first sign-in starts blank.
        var email = reAuth ? await auth.GetStoredEmailAsync() : null;
        var vm = new OnboardingViewModel(auth, email);
        var wnd = new OnboardingWindow(vm);
        // ShowDialog blocks until the window closes. The result comes from auth.IsAuthenticated,
        // so closing the window without signing in returns false unless auth already reports
        // signed in.
        vm.AuthSucceeded += (_, _) => wnd.Close();
        wnd.ShowDialog();
        return auth.IsAuthenticated;
    }


}
