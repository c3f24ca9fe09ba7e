/*
 * Puts an icon with a context menu in the notification area and swaps the icon to match a
 * TrayState. The state arrives either through SetState or through the view model's StateChanged
 * event. Menu clicks only raise events, leaving the actions to subscribers. Four icons are made
 * once in the constructor: a packaged brand icon, or a drawn fallback, plus three drawn 16×16
 * indicators. SetState reuses them, and Dispose frees them along with the tray icon.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SyneRen.Core.Interfaces;
using SyneRen.Core.UI;

namespace SyneRen.WPF.Tray;

public sealed class TrayController : ITrayController, IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly TrayViewModel _vm;
    /// <summary>
    /// These icons are shared across state changes and must not be disposed until Dispose runs.
    /// </summary>
    private readonly System.Drawing.Icon _brandIcon;
    private readonly System.Drawing.Icon _recordingIcon;
    private readonly System.Drawing.Icon _transcribingIcon;
    private readonly System.Drawing.Icon _errorIcon;

    /// <summary>
    /// Frees the raw handle that Bitmap.GetHicon allocates, which the managed Icon does not track.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Each event is raised by the matching menu item. A click with no subscriber does nothing.
    /// </summary>
    public event EventHandler? DashboardRequested;
    public event EventHandler? MeetingRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;

    /// <summary>
    /// The icons are built before the NotifyIcon because it shows _brandIcon immediately, since
    /// Visible is set to true.
    /// </summary>
    public TrayController(TrayViewModel vm)
    {
        _vm = vm;
        _brandIcon = LoadBrandIcon();
        _recordingIcon = CreateIndicatorIcon(Color.FromArgb(0xDC, 0x26, 0x26));
        _transcribingIcon = CreateIndicatorIcon(Color.FromArgb(0xD9, 0x77, 0x06));
        _errorIcon = CreateErrorIcon();

        _notifyIcon = new NotifyIcon
        {
            Icon = _brandIcon,
            Text = vm.Tooltip,
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };

        // Subscribing last means a state change cannot reach SetState before _notifyIcon exists.
        // Dispose removes this subscription.
        _vm.StateChanged += OnStateChanged;
    }

    public void ShowUpdateNotification(string version)
    {
        // Shows a 5000 ms balloon. The version is shown with a "v" prefix, so "1.2" appears as
        // "v1.2".
        _notifyIcon.ShowBalloonTip(5000, "SyneRen Update Ready",
            $"v{version} downloaded — will apply on next restart.",
            ToolTipIcon.Info);
    }

    public void SetState(TrayState state, string tooltip)
    {
        // Any state other than Recording, Transcribing or Error shows the brand icon.
        _notifyIcon.Icon = state switch
        {
            TrayState.Recording => _recordingIcon,
            TrayState.Transcribing => _transcribingIcon,
            TrayState.Error => _errorIcon,
            _ => _brandIcon
        };
        // Tooltips over 63 characters are cut to their first 63. For example, a 70-character
        // tooltip shows characters 0–62.
        _notifyIcon.Text = tooltip.Length > 63 ? tooltip[..63] : tooltip;
    }

    public void Dispose()
    {
        // The view model is unhooked first so a late state change cannot assign a disposed icon.
        _vm.StateChanged -= OnStateChanged;
        // The icon is hidden before disposal so it leaves the notification area.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _brandIcon.Dispose();
        _recordingIcon.Dispose();
        _transcribingIcon.Dispose();
        _errorIcon.Dispose();
    }

    private void OnStateChanged(object? sender, TrayState state)
        => SetState(state, _vm.Tooltip);

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Dashboard", null, (_, _) => DashboardRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Meeting Mode", null, (_, _) => MeetingRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings", null, (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sign out", null, (_, _) => SignOutRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty));
        return menu;
    }

    private static System.Drawing.Icon LoadBrandIcon()
    {
        var uri = new Uri("pack://application:,,,/SyneRen;component/Resources/icon.ico");
        var res = System.Windows.Application.GetResourceStream(uri);
        // When the resource stream comes back null, an indigo dot drawn like the state indicators
        // is used instead.
        return res is not null
            ? new System.Drawing.Icon(res.Stream)
            : CreateIndicatorIcon(Color.FromArgb(0x63, 0x66, 0xF1));
    }

    private static System.Drawing.Icon CreateIndicatorIcon(Color fill)
    {
        using var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var brush = new SolidBrush(fill);
        // Draws a 12-pixel dot inset 2 pixels on each side of the transparent 16×16 bitmap.
        g.FillEllipse(brush, 2, 2, 12, 12);
        var hIcon = bmp.GetHicon();
        // Icon.FromHandle does not own the handle, so Clone makes an owned copy and DestroyIcon
        // can then free the original without leaving a leak.
        var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
        DestroyIcon(hIcon);
        return icon;
    }

    private static System.Drawing.Icon CreateErrorIcon()
    {
        using var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var brush = new SolidBrush(Color.FromArgb(0xb9, 0x1c, 0x1c));
        // Draws a near-full-size red disc with a white X, so the error state reads differently
        // from the small dots.
        g.FillEllipse(brush, 0, 0, 15, 15);
        using var pen = new Pen(Color.White, 2f);
        g.DrawLine(pen, 4, 4, 11, 11);
        g.DrawLine(pen, 11, 4, 4, 11);
        var hIcon = bmp.GetHicon();
        var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
        DestroyIcon(hIcon);
        return icon;
    }
}
