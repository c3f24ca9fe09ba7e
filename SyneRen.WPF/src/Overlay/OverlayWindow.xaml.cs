using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SyneRen.Core.UI;

namespace SyneRen.WPF.Overlay;

public sealed partial class OverlayWindow : Window, SyneRen.Core.Interfaces.IOverlayWindow
{
    // Extended window styles applied programmatically so XAML stays clean.
    // WS_EX_TOOLWINDOW   — keeps the window off the taskbar and Alt+Tab list.
    // WS_EX_NOACTIVATE   — prevents focus theft from the target application.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern nint GetWindowLongPtr(nint hwnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern nint SetWindowLongPtr(nint hwnd, int nIndex, nint dwNewLong);

    /// <summary>
    /// Both flags are ORed into the existing ex-style in OnSourceInitialized, so styles WPF set
    /// itself are kept.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int OverlayExStyles = WindowExStyle.OverlayRequired;

    private readonly OverlayViewModel _vm;
    private UIElement? _activePanel;

    public OverlayWindow(OverlayViewModel vm)
    {
        InitializeComponent();
        _vm = vm;

        _vm.StateChanged += OnStateChanged;
        _vm.LevelChanged += OnLevelChanged;

        ReportButton.Click += (_, _) => { _ = _vm.ReportThisAppAsync(); };
        DismissButton.Click += (_, _) =>
        {
            _vm.Dismiss();
            HideOverlay();
        };

    }

    // -----------------------------------------------------------------------
    // IOverlayWindow
    // -----------------------------------------------------------------------

    public void ShowOverlay()
    {
        // Bumping the generation makes a pending fade-out's completion see a stale value, so the
        // overlay is not collapsed just after being shown again.
        _hideGeneration++;   // cancel any in-flight "hide when fade-out completes"
        PositionAtBottomCenter();
        Visibility = Visibility.Visible;
    }

    public void HideOverlay()
    {
        // Stopping the timer here keeps a scheduled success auto-dismiss from calling Dismiss on a
        // later state.
        _autoDismissTimer?.Stop();
        Visibility = Visibility.Collapsed;
    }

    public void SetState(OverlayState state, SyneRen.Core.Interfaces.InjectionFailedEventArgs? failureDetails = null)
    {
        // All transitions must run on the UI thread.
        Dispatcher.Invoke(() => TransitionTo(state, failureDetails));
    }

    // -----------------------------------------------------------------------
    // Recording waveform — scrolling polyline driven by real audio amplitude
    // -----------------------------------------------------------------------

    private const int WaveBufferSize = 60;
    // Synthetic idle pulse: when source amplitude is below this threshold for IdlePulseTicks
    // consecutive ticks, a single IdlePulseHeight sample is pushed into the wave.
    private const double IdleThreshold = 0.02;
    private const int IdlePulseTicks = 45;
    private const double IdlePulseHeight = 0.3;

    private readonly double[] _waveBuffer = new double[WaveBufferSize];
    private int _waveHead;
    private double _latestLevel;
    private int _idleTicks;
    private DispatcherTimer? _waveTimer;

    private void StartWaveTimer()
    {
        Array.Clear(_waveBuffer, 0, WaveBufferSize);
        _waveHead = 0;
        _idleTicks = 0;
        _latestLevel = 0;

        _waveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _waveTimer.Tick += OnWaveTick;
        _waveTimer.Start();
    }

    private void StopWaveTimer()
    {
        _waveTimer?.Stop();
        _waveTimer = null;
        WavePolyline.Points = null;
    }

    private void OnWaveTick(object? sender, EventArgs e)
    {
        double amp = _latestLevel;
        double sample;
        if (amp < IdleThreshold)
        {
            _idleTicks++;
            // A lone pulse every 45 idle ticks, about 1.5 s at 33 ms per tick, keeps a silent
            // recording visibly alive; the counter resets on any sample at or above the threshold.
            sample = (_idleTicks % IdlePulseTicks == 0) ? IdlePulseHeight : 0.0;
        }
        else
        {
            _idleTicks = 0;
            // The square root lifts quiet speech before scaling, then the result is clamped to 1.
            // For example, amp 0.04 gives sqrt 0.2, times 3 gives 0.6, and amp 0.12 or more
            // saturates at 1.0.
            sample = Math.Min(1.0, Math.Sqrt(amp) * 3);
        }

        _waveBuffer[_waveHead] = sample;
        // _waveHead always points at the oldest sample, so the draw loop below starts there and
        // runs oldest to newest, left to right.
        _waveHead = (_waveHead + 1) % WaveBufferSize;

        double width = WaveCanvas.ActualWidth;
        double height = WaveCanvas.ActualHeight;
        // The sample is still stored before this check, so the buffer keeps scrolling while the
        // canvas has no size yet; only the redraw is skipped.
        if (width <= 0 || height <= 0) return;

        double mid = height / 2;
        var points = new PointCollection(WaveBufferSize);
        for (int i = 0; i < WaveBufferSize; i++)
        {
            int index = (_waveHead + i) % WaveBufferSize;
            // Dividing by 59 rather than 60 puts the first point at x = 0 and the last at x =
            // width.
            double x = i / (double)(WaveBufferSize - 1) * width;
            // Samples lie in [0, 1] and are scaled to 85% of half the height, so even a full peak
            // stays inside the canvas; here a sample of 1.0 on a 32 px canvas reaches y = 16 -
            // 13.6 = 2.4.
            double y = mid - _waveBuffer[index] * mid * 0.85;
            points.Add(new Point(x, y));
        }
        WavePolyline.Points = points;
    }

    private void OnLevelChanged(object? sender, double level)
    {
        _latestLevel = level;
    }

    // -----------------------------------------------------------------------
    // Transcribing panel — sweep bar indeterminate animation
    // -----------------------------------------------------------------------

    private Storyboard? _sweepStoryboard;

    private void StartSweepAnimation()
    {
        _sweepStoryboard?.Stop();

        // The layout pass is forced so ActualWidth reflects the panel that has just been made
        // visible; 160 is the fallback if it is still zero.
        SweepTrackGrid.UpdateLayout();
        double trackWidth = SweepTrackGrid.ActualWidth;
        if (trackWidth <= 0) trackWidth = 160;

        // The rect is twice the track width and slides from X = -trackWidth to
        // X = +trackWidth inside the clipped track, repeating forever.
        SweepRect.Width = trackWidth * 2;

        var anim = new DoubleAnimation(-trackWidth, trackWidth, new Duration(TimeSpan.FromSeconds(1.4)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };

        SweepTranslate.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    private void StopSweepAnimation()
    {
        SweepTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        // Collapse the rect so it is invisible at rest.
        SweepRect.Width = 0;
    }

    // -----------------------------------------------------------------------
    // State transitions
    // -----------------------------------------------------------------------

    private void TransitionTo(OverlayState state, SyneRen.Core.Interfaces.InjectionFailedEventArgs? failureDetails)
    {
        PrepareIncomingContent(state, failureDetails);
        var newPanel = PanelForState(state);

        // A repeated state returns here before any timer or animation is touched, so a running
        // waveform or sweep is not restarted.
        if (_activePanel == newPanel) return;

        var outgoing = _activePanel;
        _activePanel = newPanel;

        // Pause recording animations immediately so they do not bleed into the outgoing fade.
        if (outgoing == RecordingPanel) { StopWaveTimer(); }
        // The sweep is stopped before the fade starts, not after it completes, so the outgoing
        // panel fades out without the bar moving.
        if (outgoing == TranscribingPanel) { StopSweepAnimation(); }

        // Cancel any pending auto-dismiss from a previous Success display.
        _autoDismissTimer?.Stop();

        if (state == OverlayState.Hidden)
        {
            // Hide only if no show superseded this fade-out before it completed.
            int generation = ++_hideGeneration;
            // This relies on a panel being active whenever Hidden arrives; FadeOut also calls
            // onComplete directly when given null.
            FadeOut(outgoing!, () =>
            {
                if (_hideGeneration == generation) HideOverlay();
            });
            return;
        }

        ShowOverlay();

        if (outgoing is not null)
        {
            // Fade out the outgoing panel, then on completion fade in the new one, unless a later
            // transition has made another panel active in the meantime.
            FadeOut(outgoing, () => { if (_activePanel == newPanel) FadeIn(newPanel!, state); });
            return;
        }

        // First appearance from Hidden — fade in without a prior fade-out.
        FadeIn(newPanel!, state);
    }

    private void FadeOut(UIElement panel, Action onComplete)
    {
        if (panel is null)
        {
            onComplete();
            return;
        }

        var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150))
        {
            FillBehavior = FillBehavior.Stop
        };

        anim.Completed += (_, _) =>
        {
            // Removing the animation first is required; a value set locally while an animation
            // holds the property is not what gets shown.
            panel.BeginAnimation(UIElement.OpacityProperty, null);
            panel.Opacity = 0;
            panel.Visibility = Visibility.Collapsed;
            onComplete();
        };

        panel.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    private void FadeIn(UIElement panel, OverlayState state)
    {
        // Clear any stale opacity animation on this panel and snap to opacity 0
        // before the panel becomes Visible.
        panel.BeginAnimation(UIElement.OpacityProperty, null);
        panel.Opacity = 0;
        panel.Visibility = Visibility.Visible;

        // The layout pass lets PositionAtBottomCenter measure the window with this panel visible,
        // since the pill's width depends on which panel is showing.
        UpdateLayout();
        PositionAtBottomCenter();

        if (state == OverlayState.Recording)
        {
            StartWaveTimer();
        }

        if (state == OverlayState.Transcribing)
        {
            StartSweepAnimation();
        }

        if (state == OverlayState.Success)
        {
            // Auto-dismiss the success display after 1200 ms.
            ScheduleAutoDismiss(TimeSpan.FromMilliseconds(1200));
        }

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
        {
            FillBehavior = FillBehavior.Stop
        };

        fadeIn.Completed += (_, _) =>
        {
            panel.BeginAnimation(UIElement.OpacityProperty, null);
            panel.Opacity = 1;
        };

        panel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }

    private UIElement? PanelForState(OverlayState state) => state switch
    {
        OverlayState.Recording    => RecordingPanel,
        OverlayState.Transcribing => TranscribingPanel,
        OverlayState.Success      => SuccessPanel,
        OverlayState.Failure      => FailurePanel,
        _                         => null
    };

    private void PrepareIncomingContent(OverlayState state, SyneRen.Core.Interfaces.InjectionFailedEventArgs? failure)
    {
        // Populate failure-content placeholders from stored details before fade-in.
        if (state == OverlayState.Failure)
        {
            if (failure is null)
            {
                FailureLabel.Text = "Couldn't insert — text is on clipboard";
            }
            else if (string.IsNullOrEmpty(failure.ProcessName) && failure.StrategiesTried.Length > 0)
            {
                FailureLabel.Text = failure.StrategiesTried[0];
            }
            else
            {
                FailureLabel.Text = $"Couldn't insert into {failure.ProcessName} — text is on clipboard";
            }
        }
    }

    // -----------------------------------------------------------------------
    // OnSourceInitialized — programmatically set ex-styles
    // -----------------------------------------------------------------------

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle exists only from OnSourceInitialized onward, so the ex-styles are applied
        // here and not in the constructor.
        int desired = (int)GetWindowLongPtr(hwnd, GWL_EXSTYLE) | OverlayExStyles;
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, desired);

        int actual = (int)GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        // A window without these flags could take focus from the target app, so a failure throws
        // instead of carrying on.
        if (!WindowExStyle.HasOverlayFlags(actual))
        {
            throw new InvalidOperationException(
                $"OverlayWindow: required ex-styles not set. Expected 0x{OverlayExStyles:X8}, got 0x{actual:X8}");
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        // The overlay must never become the foreground window.
        // WS_EX_NOACTIVATE (set in OnSourceInitialized) handles this at the
        // Win32 level; this override is a no-op by design and does not call base.
    }

    // -----------------------------------------------------------------------
    // Test-only waveform injection
    // -----------------------------------------------------------------------

    /// <summary>
    /// Pre-fills the wave buffer so a single screenshot render shows a synthetic
    /// waveform without requiring a live microphone.
    /// </summary>
    internal void PreFillTestWaveform()
    {
        // Seed one synthetic sample per slot: low noise with periodic peaks.
        var rnd = new Random(42);
        for (int i = 0; i < WaveBufferSize; i++)
        {
            double noise = rnd.NextDouble() * 0.08;
            if (i % 12 == 0) noise = 0.45 + rnd.NextDouble() * 0.35;
            if (i % 12 == 1) noise = 0.20 + rnd.NextDouble() * 0.15;
            _waveBuffer[i] = noise;
        }
        _waveHead = 0;
    }

    // -----------------------------------------------------------------------
    // ViewModel event handlers
    // -----------------------------------------------------------------------

    private void OnStateChanged(object? sender, OverlayState state)
    {
        // The ViewModel passes only OverlayState; failure details are available on it too.
        SetState(state, _vm.FailureDetails);
    }

    // -----------------------------------------------------------------------
    // Timers
    // -----------------------------------------------------------------------

    private DispatcherTimer? _autoDismissTimer;
    // Bumped on every show and every hide transition; a fade-out's hide-on-complete
    // only fires if no later show or hide superseded it.
    private int _hideGeneration;

    private void ScheduleAutoDismiss(TimeSpan after)
    {
        _autoDismissTimer?.Stop();
        _autoDismissTimer = new DispatcherTimer { Interval = after };
        _autoDismissTimer.Tick += (_, _) =>
        {
            _autoDismissTimer.Stop();
            _vm.Dismiss();
        };
        _autoDismissTimer.Start();
    }

    // -----------------------------------------------------------------------
    // Positioning
    // -----------------------------------------------------------------------

    private void PositionAtBottomCenter()
    {
        // Re-apply SizeToContent so the window sizes to the visible panel, then
        // centre it horizontally 40 px above the bottom of the work area.
        SizeToContent = SizeToContent.Manual;
        // Clearing Width and Height and toggling SizeToContent drops any size fixed by an earlier
        // panel, so the window can shrink as well as grow.
        ClearValue(WidthProperty);
        ClearValue(HeightProperty);
        SizeToContent = SizeToContent.WidthAndHeight;
        UpdateLayout();

        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left + (workArea.Width - ActualWidth) / 2;
        Top = workArea.Bottom - ActualHeight - 40;
    }

    // -----------------------------------------------------------------------
    // Cleanup
    // -----------------------------------------------------------------------

    protected override void OnClosed(EventArgs e)
    {
        _vm.StateChanged -= OnStateChanged;
        _vm.LevelChanged -= OnLevelChanged;

        StopWaveTimer();
        StopSweepAnimation();
        _autoDismissTimer?.Stop();

        base.OnClosed(e);
    }
}
