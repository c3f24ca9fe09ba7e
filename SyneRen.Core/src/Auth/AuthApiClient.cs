using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Auth;

/// <summary>
/// The sign-in calls of the backend, over the "syneren-auth" named client. A refused request
/// throws an HttpRequestException that carries the status code and a message fit for the user;
/// nothing is retried.
/// </summary>
public sealed class AuthApiClient
{
    private const string ClientName = "syneren-auth";

    private readonly IHttpClientFactory _factory;

    public AuthApiClient(IHttpClientFactory factory)
    {
        _factory = factory;
    }

    /// <summary>Asks the server to email a one-time code; it answers 204.</summary>
    public async Task RequestOtpAsync(string email, CancellationToken ct = default)
    {
        using var http = _factory.CreateClient(ClientName);
        using var resp = await http.PostAsJsonAsync("/api/v1/auth/otp/request", new { email }, ct)
                                   .ConfigureAwait(false);
        EnsureAccepted(resp, "The server did not accept this email address.");
    }

    public async Task<AuthSession> VerifyOtpAsync(string email, string code, CancellationToken ct = default)
    {
        using var http = _factory.CreateClient(ClientName);
        using var resp = await http.PostAsJsonAsync("/api/v1/auth/otp/verify", new { email, code }, ct)
                                   .ConfigureAwait(false);
        EnsureAccepted(resp, "The code is wrong or has already been used.");
        return await ReadSessionAsync(resp, email, ct).ConfigureAwait(false);
    }

    /// <summary>Trades the session's JWT for a new one; the email stays the same.</summary>
    public async Task<AuthSession> RefreshAsync(AuthSession session, CancellationToken ct = default)
    {
        using var http = _factory.CreateClient(ClientName);
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/auth/refresh");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Jwt);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        EnsureAccepted(resp, "The session could not be refreshed.");
        return await ReadSessionAsync(resp, session.Email, ct).ConfigureAwait(false);
    }

    private static void EnsureAccepted(HttpResponseMessage resp, string refusal)
    {
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(refusal, null, resp.StatusCode);
    }

    private static async Task<AuthSession> ReadSessionAsync(HttpResponseMessage resp, string email, CancellationToken ct)
    {
        var dto = await resp.Content.ReadFromJsonAsync<TokenDto>(ct).ConfigureAwait(false)
                  ?? throw new InvalidOperationException("Empty token response");
        // As in AccountService, an offset-less timestamp is taken as UTC.
        var expiresAt = DateTimeOffset.Parse(dto.ExpiresAt, CultureInfo.InvariantCulture,
                                             DateTimeStyles.AssumeUniversal);
        return new AuthSession(email, dto.Jwt, expiresAt);
    }

    private sealed record TokenDto(
        [property: JsonPropertyName("jwt")] string Jwt,
        [property: JsonPropertyName("expires_at")] string ExpiresAt);
}
