using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SyneRen.Core.UI;
using SyneRen.WPF.Helpers;

namespace SyneRen.WPF.Meeting;

/// <summary>
/// Meeting mode: start and stop a recording, its live transcript, the upload and the outcome.
/// The notes open in MeetingNotesWindow when the view model's Result arrives.
/// </summary>
public partial class MeetingWindow : Window
{
    private readonly MeetingViewModel _vm;
    private bool _closeConfirmed;

    public MeetingWindow(MeetingViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        DwmHelper.ApplyDarkTitleBar(this);
        _vm.PropertyChanged += OnViewModelChanged;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MeetingViewModel.Result) && _vm.Result is { } result)
            new MeetingNotesWindow(result) { Owner = this }.Show();
    }

    private async void Start_Click(object sender, RoutedEventArgs e) => await _vm.StartAsync();

    private async void Stop_Click(object sender, RoutedEventArgs e) => await _vm.StopAsync();

    private void LiveTranscript_TextChanged(object sender, TextChangedEventArgs e) =>
        ((TextBox)sender).ScrollToEnd();

    /// <summary>Closing while uploading asks first; the view model cancels the upload on yes.</summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed || _vm.State != MeetingState.Uploading) return;
        e.Cancel = true;
        if (!await _vm.ConfirmCloseAsync()) return;
        _closeConfirmed = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.PropertyChanged -= OnViewModelChanged;
        base.OnClosed(e);
    }
}
