using System.Windows;
using SyneRen.Core.Meeting;
using SyneRen.Core.UI;
using SyneRen.WPF.Helpers;
using SyneRen.WPF.Meeting;

namespace SyneRen.WPF.Dashboard;

/// <summary>
/// Account, plan and usage, recent dictations and meetings. The view model is shared, so it is
/// refreshed each time the window opens and never disposed here.
/// </summary>
public partial class DashboardWindow : Window
{
    private readonly DashboardViewModel _vm;

    public event EventHandler? MeetingRequested;

    public DashboardWindow(DashboardViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        DwmHelper.ApplyDarkTitleBar(this);

        Loaded += async (_, _) =>
        {
            // Failures of each part already show in ErrorText; only a cancel arrives here.
            try { await _vm.RefreshAsync(default); }
            catch (OperationCanceledException) { }
        };
    }

    private void MeetingMode_Click(object sender, RoutedEventArgs e) =>
        MeetingRequested?.Invoke(this, EventArgs.Empty);

    private async void OpenMeeting_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MeetingSummary meeting) return;
        try
        {
            new MeetingNotesWindow(await _vm.OpenMeetingAsync(meeting)) { Owner = this }.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't open the meeting: {ex.Message}", "SyneRen");
        }
    }

    private async void DeleteMeeting_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MeetingSummary meeting) return;
        try
        {
            await _vm.DeleteMeetingAsync(meeting);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't delete the meeting: {ex.Message}", "SyneRen");
        }
    }
}
