using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Auth;

/// <summary>
/// Holds the signed-in session, read once from the credential store, and keeps it fresh.
/// </summary>
public sealed class AuthService : IAuthService
{
    /// <summary>A session with less than this left is refreshed before it is handed out.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private readonly ICredentialStore _store;
    private readonly AuthApiClient _api;
    private readonly object _loadLock = new();
    private bool _loaded;
    private AuthSession? _session;
    // Outlives the session on re-auth, so onboarding can offer the same address again.
    private string? _email;
    private bool _needsReAuth;

    public AuthService(ICredentialStore store, AuthApiClient api)
    {
        _store = store;
        _api = api;
    }

    public bool IsAuthenticated => Held() is { } s && s.ExpiresAt > DateTimeOffset.UtcNow;

    public bool NeedsReAuth => _needsReAuth;

    public event EventHandler? ReAuthRequired;

    /// <summary>
    /// Null when never signed in or signed out. An expired session the server won't refresh is
    /// dropped as in <see cref="InvalidateSessionAsync"/>, so ReAuthRequired is raised once.
    /// When the refresh gets no answer (no connection or timeout) the held session is handed
    /// out unchanged; the next call that reaches the server settles it.
    /// </summary>
    public async Task<AuthSession?> GetSessionAsync()
    {
        var session = Held();
        if (session is null || session.ExpiresAt - DateTimeOffset.UtcNow > RefreshMargin)
            return session;

        AuthSession? refreshed;
        try { refreshed = await TryRefreshAsync().ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException { StatusCode: null } or TaskCanceledException)
        {
            return session;
        }
        if (refreshed is not null) return refreshed;
        // A refusal near expiry still leaves the current JWT usable until it runs out.
        if (session.ExpiresAt > DateTimeOffset.UtcNow) return session;

        await InvalidateSessionAsync().ConfigureAwait(false);
        return null;
    }

    public Task RequestOtpAsync(string email, CancellationToken ct = default)
        => _api.RequestOtpAsync(email, ct);

    public async Task<AuthSession> VerifyOtpAsync(string email, string otp, CancellationToken ct = default)
    {
        var session = await _api.VerifyOtpAsync(email, otp, ct).ConfigureAwait(false);
        Keep(session);
        _needsReAuth = false;
        return session;
    }

    /// <summary>Null when no session is held or the server refuses; network errors propagate.</summary>
    public async Task<AuthSession?> TryRefreshAsync(CancellationToken ct = default)
    {
        if (Held() is not { } session) return null;
        try
        {
            var refreshed = await _api.RefreshAsync(session, ct).ConfigureAwait(false);
            Keep(refreshed);
            return refreshed;
        }
        catch (HttpRequestException e) when (e.StatusCode is not null)
        {
            return null;
        }
    }

    /// <summary>
    /// Drops the session but keeps its email. Only a call that finds a session raises
    /// ReAuthRequired, so several requests failing with 401 at once open onboarding once.
    /// </summary>
    public Task InvalidateSessionAsync()
    {
        lock (_loadLock)
        {
            if (Held() is null) return Task.CompletedTask;
            _session = null;
        }
        _store.Delete();
        _needsReAuth = true;
        ReAuthRequired?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>Drops session and email; App shows onboarding itself, so no event.</summary>
    public Task SignOutAsync()
    {
        lock (_loadLock)
        {
            _loaded = true;
            _session = null;
            _email = null;
        }
        _needsReAuth = false;
        _store.Delete();
        return Task.CompletedTask;
    }

    public Task<string?> GetStoredEmailAsync()
    {
        Held();
        return Task.FromResult(_email);
    }

    /// <summary>The held session, read from the store on first use.</summary>
    private AuthSession? Held()
    {
        lock (_loadLock)
        {
            if (!_loaded)
            {
                _session = _store.Load();
                _email = _session?.Email;
                _loaded = true;
            }
            return _session;
        }
    }

    private void Keep(AuthSession session)
    {
        _store.Save(session);
        lock (_loadLock)
        {
            _loaded = true;
            _session = session;
            _email = session.Email;
        }
    }
}
