using System.Net;
using SyneRen.Core.Auth;
using SyneRen.Core.Interfaces;
using SyneRen.Core.UI;
using SyneRen.Core.Usage;

namespace SyneRen.Core.Tests;

public class AuthTests
{
    /// <summary>
    /// In-memory store so each test can seed the stored session and check exactly what the service
    /// saved or deleted.
    /// </summary>
    private sealed class MemoryStore : ICredentialStore
    {
        public AuthSession? Session;
        public AuthSession? Load() => Session;
        public void Save(AuthSession session) => Session = session;
        public void Delete() => Session = null;
    }

    private readonly FakeHttp _http = new();
    private readonly MemoryStore _store = new();
    private int _reAuths;

    private AuthService NewAuth(AuthSession? stored = null)
    {
        _store.Session = stored;
        var auth = new AuthService(_store, new AuthApiClient(_http));
        // Counts ReAuthRequired raises, because several tests require it once or never.
        auth.ReAuthRequired += (_, _) => _reAuths++;
        return auth;
    }

    /// <summary>
    /// Expiry is relative to now, so a negative span gives an already expired session that sends a
    /// refresh request.
    /// </summary>
    private static AuthSession Session(TimeSpan left) => new("me@mail.example", "old-jwt", DateTimeOffset.UtcNow + left);

    [Fact]
    public async Task Email_then_code_signs_in_and_stores_the_session()
    {
        // Only the verify endpoint returns a session; the OTP request gets 204 with no body.
        _http.Respond = r => r.RequestUri!.AbsolutePath.EndsWith("/verify")
            ? FakeHttp.Json("""{"jwt":"new-jwt","expires_at":"2099-01-01T00:00:00Z"}""")
            : new HttpResponseMessage(HttpStatusCode.NoContent);
        var auth = NewAuth();
        var vm = new OnboardingViewModel(auth, null);
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var succeeded = 0;
        vm.AuthSucceeded += (_, _) => succeeded++;

        // The padding checks that the email is trimmed before it is sent and stored.
        vm.Email = " me@mail.example ";
        await vm.SubmitEmailAsync();
        Assert.True(vm.IsOtpEntry);
        // These three notifications, in this order, for the switch from email entry to code entry.
        Assert.Equal(["Step", "IsEmailEntry", "IsOtpEntry"], changed);
        vm.Otp = "123456";
        await vm.SubmitOtpAsync();

        Assert.Equal(1, succeeded);
        Assert.Equal(
            [("/api/v1/auth/otp/request", """{"email":"me@mail.example"}"""),
             ("/api/v1/auth/otp/verify", """{"email":"me@mail.example","code":"123456"}""")],
            _http.Requests.Select(r => (r.Request.RequestUri!.AbsolutePath, r.Body)));
        Assert.Equal(new AuthSession("me@mail.example", "new-jwt", new DateTimeOffset(2099, 1, 1, 0, 0, 0, TimeSpan.Zero)), _store.Session);
        Assert.True(auth.IsAuthenticated);
        Assert.False(auth.NeedsReAuth);
    }

    [Fact]
    public async Task Wrong_code_goes_to_the_failed_step_and_Back_returns_to_email_entry()
    {
        _http.Respond = r => new HttpResponseMessage(r.RequestUri!.AbsolutePath.EndsWith("/verify")
            ? HttpStatusCode.Unauthorized : HttpStatusCode.NoContent);
        var auth = NewAuth();
        var vm = new OnboardingViewModel(auth, "me@mail.example");
        vm.AuthSucceeded += (_, _) => Assert.Fail("signed in");
        await vm.SubmitEmailAsync();

        await vm.SubmitOtpAsync();  // empty code: nothing sent
        Assert.Single(_http.Requests);
        Assert.True(vm.IsOtpEntry);

        vm.Otp = "000000";
        await vm.SubmitOtpAsync();
        Assert.Equal(OnboardingStep.Failed, vm.Step);
        Assert.False(vm.IsEmailEntry || vm.IsOtpEntry);
        Assert.Null(_store.Session);
        Assert.False(auth.IsAuthenticated);

        vm.Back();
        Assert.True(vm.IsEmailEntry);
    }

    [Fact]
    public async Task AccountService_on_401_invalidates_the_session_keeping_the_email_and_raises_ReAuthRequired_once()
    {
        _http.Respond = _ => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        var auth = NewAuth(Session(TimeSpan.FromHours(1)));
        var account = new AccountService(_http, auth);

        await Assert.ThrowsAsync<InvalidOperationException>(() => account.GetAccountInfoAsync());
        await auth.InvalidateSessionAsync();  // a second 401 elsewhere

        // The failed call carried the stored token, so the 401 answers that session.
        Assert.Equal("Bearer old-jwt", _http.Requests[0].Request.Headers.Authorization!.ToString());
        Assert.Equal(1, _reAuths);
        Assert.True(auth.NeedsReAuth);
        Assert.False(auth.IsAuthenticated);
        Assert.Null(await auth.GetSessionAsync());
        Assert.Null(_store.Session);
        // Invalidation keeps the email for signing in again, unlike SignOut, which forgets it.
        Assert.Equal("me@mail.example", await auth.GetStoredEmailAsync());
    }

    [Fact]
    public async Task Expired_session_the_server_will_not_refresh_gives_null_and_NeedsReAuth()
    {
        _http.Respond = _ => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        var auth = NewAuth(Session(TimeSpan.FromMinutes(-1)));

        Assert.Null(await auth.GetSessionAsync());

        var refresh = Assert.Single(_http.Requests).Request;
        Assert.Equal("/api/v1/auth/refresh", refresh.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer old-jwt", refresh.Headers.Authorization!.ToString());
        Assert.True(auth.NeedsReAuth);
        Assert.Equal(1, _reAuths);
    }

    [Fact]
    public async Task Expired_session_whose_refresh_cannot_connect_is_handed_out_unchanged()
    {
        // A transport failure rather than a status code, so the refresh gives no verdict on the
        // session.
        _http.Respond = _ => throw new HttpRequestException("No connection could be made");
        var stored = Session(TimeSpan.FromMinutes(-1));
        var auth = NewAuth(stored);

        // The expired session comes back as stored: nothing is deleted and no re-auth is raised.
        Assert.Equal(stored, await auth.GetSessionAsync());

        Assert.Single(_http.Requests);
        Assert.Equal(stored, _store.Session);
        Assert.False(auth.NeedsReAuth);
        Assert.Equal(0, _reAuths);
    }

    [Fact]
    public async Task Sign_out_forgets_session_and_email_without_ReAuthRequired()
    {
        var auth = NewAuth(Session(TimeSpan.FromHours(1)));

        await auth.SignOutAsync();

        Assert.Null(await auth.GetSessionAsync());
        Assert.Null(await auth.GetStoredEmailAsync());
        Assert.Null(_store.Session);
        Assert.False(auth.NeedsReAuth);
        Assert.Equal(0, _reAuths);
        // Signing out makes no server call.
        Assert.Empty(_http.Requests);
    }
}
