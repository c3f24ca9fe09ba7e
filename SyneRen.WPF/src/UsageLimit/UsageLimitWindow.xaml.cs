using System.Diagnostics;
using System.Windows;
using SyneRen.WPF.Helpers;

namespace SyneRen.WPF.UsageLimit;

/// <summary>
/// Window shown when the usage limit is reached. Closeable via "Not now" or "Upgrade".
/// </summary>
public partial class UsageLimitWindow : Window
{
    private const string UpgradeUrl = "https://www.voicetype.example/#pricing";

    public UsageLimitWindow()
    {
        InitializeComponent();
        DwmHelper.ApplyDarkTitleBar(this);
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed for a URL to open in the default browser, not be run as an
        // executable.
        Process.Start(new ProcessStartInfo(UpgradeUrl) { UseShellExecute = true });
        Close();
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e) => Close();
}
