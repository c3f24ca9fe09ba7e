/*
 * Connects the onboarding window to its view model. Button clicks and Return key presses are
 * forwarded to the view model's email, code, resend and back actions. Keyboard focus moves to the
 * email or code box on load and whenever Step changes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SyneRen.Core.UI;
using SyneRen.WPF.Helpers;

namespace SyneRen.WPF.Onboarding;

public partial class OnboardingWindow : Window
{
    private readonly OnboardingViewModel _vm;

    public OnboardingWindow(OnboardingViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        DwmHelper.ApplyDarkTitleBar(this);

        // Focus the input field whenever the step panel changes.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(OnboardingViewModel.Step)) return;
            // The focus call is queued on the dispatcher instead of running inside the change
            // notification, so it runs after the current handler returns.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (vm.IsEmailEntry) EmailBox?.Focus();
                else if (vm.IsOtpEntry) OtpBox?.Focus();
            });
        };

        // PropertyChanged covers only later step changes, so the initial step is focused here once
        // the window has loaded.
        Loaded += (_, _) =>
        {
            if (vm.IsEmailEntry) EmailBox?.Focus();
            else if (vm.IsOtpEntry) OtpBox?.Focus();
        };
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
        => await _vm.SubmitEmailAsync();

    private async void Verify_Click(object sender, RoutedEventArgs e)
        => await _vm.SubmitOtpAsync();

    private void Back_Click(object sender, RoutedEventArgs e)
        => _vm.Back();

    private async void EmailBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Return submits; other keys reach the text box unchanged.
        if (e.Key == Key.Return)
            await _vm.SubmitEmailAsync();
    }

    private async void OtpBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
            await _vm.SubmitOtpAsync();
    }

    private async void ResendCode_Click(object sender, RoutedEventArgs e)
        => await _vm.ResendCodeAsync();
}
