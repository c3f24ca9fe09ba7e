using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using SyneRen.Core.UI;

namespace SyneRen.WPF.Settings;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;
    private readonly HashSet<int> _captureKeys = new();
    private readonly HashSet<int> _comboKeys = new();

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Helpers.DwmHelper.ApplyDarkTitleBar(this);

        // Keeps the button text in step with capture state, which can also end through
        // CancelCapture or CommitNewHotkey.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.IsCapturing))
            {
                RemapButton.Content = vm.IsCapturing ? "Recording…" : "Remap Hotkey";
            }
        };
        RemapButton.Content = "Remap Hotkey";
    }

    private void Remap_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.IsCapturing)
        {
            _captureKeys.Clear();
            _comboKeys.Clear();
            _vm.StartCapture();
        }
    }

    private void CancelCapture_Click(object sender, RoutedEventArgs e) => _vm.CancelCapture();

    /// <summary>
    /// While capturing, every key press is swallowed so the window's own shortcuts and focused
    /// controls never see it. Key.System covers Alt-modified keys, whose real key is in SystemKey.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!_vm.IsCapturing) { base.OnPreviewKeyDown(e); return; }
        e.Handled = true;
        var vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        _captureKeys.Add(vk);
        _comboKeys.Add(vk);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        if (!_vm.IsCapturing) { base.OnPreviewKeyUp(e); return; }
        e.Handled = true;
        var vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        // _captureKeys holds the keys still down while _comboKeys collects every key pressed. The
        // combo is committed only once the last key is released, so pressing Win then Ctrl and
        // releasing both yields both keys. A key pressed before capture began is not in
        // _captureKeys, and its release is ignored.
        if (!_captureKeys.Remove(vk)) return;
        // Commit when all released.
        if (_captureKeys.Count == 0 && _vm.IsCapturing)
        {
            _comboKeys.Add(vk);
            // A copy is passed because _comboKeys is cleared on the next line and reused for the
            // next capture.
            _vm.CommitNewHotkey(new HashSet<int>(_comboKeys));
            _comboKeys.Clear();
            _captureKeys.Clear();
        }
    }

    private void RemoveEntry_Click(object sender, RoutedEventArgs e)
    {
        if (CompatList.SelectedItem is CompatEntryView entry)
        {
            _vm.RemoveEntry(entry);
        }
    }

    private void AddEntry_Click(object sender, RoutedEventArgs e) => _vm.AddEntry();

    /// <summary>
    /// Close runs only after sign-out completes. If SignOutAsync throws, the window stays open.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await _vm.SignOutAsync();
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
