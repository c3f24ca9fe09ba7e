namespace SyneRen.Core.Interfaces;

/// <summary>
/// The signed-in session: the account's email, its JWT and when that JWT expires.
/// </summary>
public sealed record AuthSession(string Email, string Jwt, DateTimeOffset ExpiresAt);

public interface IAuthService
{
    bool IsAuthenticated { get; }
    bool NeedsReAuth { get; }
    event EventHandler? ReAuthRequired;
    Task<AuthSession?> GetSessionAsync();
    Task RequestOtpAsync(string email, CancellationToken ct = default);
    Task<AuthSession> VerifyOtpAsync(string email, string otp, CancellationToken ct = default);
    Task<AuthSession?> TryRefreshAsync(CancellationToken ct = default);
    Task InvalidateSessionAsync();
    Task SignOutAsync();
    Task<string?> GetStoredEmailAsync();
}
