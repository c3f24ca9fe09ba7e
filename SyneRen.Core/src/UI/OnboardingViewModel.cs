using System.ComponentModel;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.UI;

/// <summary>Failed is the state after a refused or broken request; Back leaves it.</summary>
public enum OnboardingStep { EmailEntry, OtpEntry, Failed }

/// <summary>
/// Sign-in with an emailed code: email entry, then code entry. The awaits keep the caller's
/// context, so Step changes and AuthSucceeded (App closes the window on it) reach the UI thread.
/// </summary>
public sealed class OnboardingViewModel : INotifyPropertyChanged
{
    private readonly IAuthService _auth;
    private OnboardingStep _step = OnboardingStep.EmailEntry;

    public OnboardingViewModel(IAuthService auth, string? email)
    {
        _auth = auth;
        Email = email ?? "";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? AuthSucceeded;

    public string Email { get; set; }
    public string Otp { get; set; } = "";

    public OnboardingStep Step
    {
        get => _step;
        private set
        {
            if (_step == value) return;
            _step = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Step)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEmailEntry)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOtpEntry)));
        }
    }

    public bool IsEmailEntry => Step == OnboardingStep.EmailEntry;
    public bool IsOtpEntry => Step == OnboardingStep.OtpEntry;

    /// <summary>An empty email sends nothing and leaves the step as it is.</summary>
    public async Task SubmitEmailAsync()
    {
        if (string.IsNullOrWhiteSpace(Email)) return;
        try
        {
            await _auth.RequestOtpAsync(Email.Trim());
            Step = OnboardingStep.OtpEntry;
        }
        catch (Exception)
        {
            Step = OnboardingStep.Failed;
        }
    }

    public Task ResendCodeAsync() => SubmitEmailAsync();

    /// <summary>An empty code sends nothing and leaves the step as it is.</summary>
    public async Task SubmitOtpAsync()
    {
        if (string.IsNullOrWhiteSpace(Otp)) return;
        try
        {
            await _auth.VerifyOtpAsync(Email.Trim(), Otp.Trim());
        }
        catch (Exception)
        {
            Step = OnboardingStep.Failed;
            return;
        }
        AuthSucceeded?.Invoke(this, EventArgs.Empty);
    }

    public void Back() => Step = OnboardingStep.EmailEntry;
}
