/*
 * Fetches the signed-in account's details from the server and turns the JSON reply into an
 * AccountInfo. The bearer token comes from the session held by IAuthService, and a request is only
 * sent once that session exists. A 401 reply clears the session through the same service before
 * throwing, while other failure codes surface as HttpRequestException. The reply's expiry string
 * is parsed into a DateTimeOffset before mapping.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Usage
{
    /// <summary>
    /// Implementation of /me endpoint call.
    /// </summary>
    public sealed class AccountService : IAccountService
    {
        /// <summary>
        /// Endpoint is relative, so the HttpClient registered under this name must carry a base
        /// address or SendAsync throws.
        /// </summary>
        private const string ClientName = "syneren";
        private const string Endpoint = "/api/v1/auth/me";

        private readonly IHttpClientFactory _httpFactory;
        private readonly IAuthService _auth;

        public AccountService(IHttpClientFactory httpFactory, IAuthService auth)
        {
            _httpFactory = httpFactory;
            _auth = auth;
        }

        public async Task<AccountInfo> GetAccountInfoAsync(CancellationToken ct = default)
        {
            // Without a session this throws here, before any HTTP call is made.
            var session = await _auth.GetSessionAsync() ?? throw new InvalidOperationException(
                    "GetAccountInfoAsync called while not authenticated");

            var client = _httpFactory.CreateClient(ClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Jwt);

            var resp = await client.SendAsync(request, ct);
            // Checked before EnsureSuccessStatusCode so a rejected token also clears the stored
            // session and callers know to sign in again.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Stale JWT — invalidate session via IAuthService.
                await _auth.InvalidateSessionAsync();
                throw new InvalidOperationException("Session expired — re-auth required");
            }
            resp.EnsureSuccessStatusCode();

            // A body of JSON null deserializes to null and is turned into an exception here.
            var dto = await resp.Content.ReadFromJsonAsync<AccountMeDto>(ct)
                      ?? throw new InvalidOperationException("Empty /me response");

            // AssumeUniversal makes a timestamp without an offset count as UTC, and a malformed
            // string throws FormatException.
            DateTimeOffset? expiresAt = dto.ExpiresAt is null
                ? null
                : DateTimeOffset.Parse(dto.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeUniversal);

            return new AccountInfo(dto.Email, dto.Status, dto.WordsUsed, dto.WordLimit,
                                   dto.TrialExhausted, expiresAt, dto.IsBlocked);
        }

        /// <summary>
        /// Fields missing from the JSON take default values, for example zero words used or false
        /// for is_blocked.
        /// </summary>
        private record AccountMeDto(
            [property: JsonPropertyName("email")] string Email,
            [property: JsonPropertyName("status")] string Status,
            [property: JsonPropertyName("words_used")] int WordsUsed,
            [property: JsonPropertyName("word_limit")] int WordLimit,
            [property: JsonPropertyName("trial_exhausted")] bool TrialExhausted,
            [property: JsonPropertyName("expires_at")] string? ExpiresAt,
            [property: JsonPropertyName("is_blocked")] bool IsBlocked);
    }
}
