using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace JalleBex
{
    /// <summary>
    /// Application-level access-token lifecycle for Telnerio.
    ///
    /// Per MemoQ process (static):
    ///   Every plugin instance inside the same MemoQ process shares one
    ///   <see cref="ConcurrentDictionary{TKey,TValue}"/> keyed as
    ///   <c>endpoint|client_id|email</c>.  This avoids hitting the auth server with
    ///   a separate POST for every segment when MemoQ creates many
    ///   <see cref="TelnerioApiClient"/> instances, or when segments are
    ///   translated in parallel.
    ///
    /// How it works per call:
    ///   1. Check <see cref="_tokenCacheByKey"/> – if the cached token is
    ///      still valid, return it immediately.
    ///   2. Acquire a per-key <see cref="SemaphoreSlim"/> and check the cache again.
    ///   3. (Token is missing or nearly expired)
    ///      a. POST to the token endpoint with grant_type=password.
    ///      b. On success: store the new token + its <c>expires_at = UtcNow + expires_in</c>.
    ///      c. Release the per-key lock.
    /// </summary>
    internal class TelnerioTokenService
    {
        // ── Token cache: per endpoint+client+email, shared across ALL client instances ──
        private sealed class TokenCacheEntry
        {
            /// <summary>
            /// Bearer token sent on business calls; cached until ExpiresAtUtc minus the safety
            /// buffer.
            /// </summary>
            public string AccessToken;
            /// <summary>
            /// Recorded when the token arrived but never read by the validity check, which uses
            /// ExpiresAtUtc alone.
            /// </summary>
            public DateTime ObtainedAtUtc;
            public DateTime ExpiresAtUtc;
        }
        /// <summary>
        /// A token counts as expired this long before the server's expiry, so a request does not
        /// leave with a token that lapses in flight. With expires_in of 3600 the token is refreshed
        /// after 3570 s.
        /// </summary>
        private static readonly TimeSpan TokenExpirySafetyBuffer = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Static, so every client instance in the process shares it. Keys compare
        /// case-insensitively, so emails differing only in case share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TokenCacheEntry> _tokenCacheByKey =
            new ConcurrentDictionary<string, TokenCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One gate per cache key. Gates are never removed, so the dictionary grows by one entry
        /// per distinct endpoint, client and user.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _tokenLocksByKey =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used when expires_in is missing, zero or negative. With the 30 s buffer such a token
        /// stays reusable for only about 30 s.
        /// </summary>
        private static readonly TimeSpan TokenExpiryFallback = TimeSpan.FromSeconds(60);

        private readonly string _tokenEndpoint;
        private readonly HttpClient _httpClient;

        public string TokenEndpoint
        {
            get { return _tokenEndpoint; }
        }

        public TelnerioTokenService(HttpClient httpClient, string tokenEndpoint = null)
        {
            _httpClient    = httpClient;
            _tokenEndpoint = tokenEndpoint ?? TelnerioConfig.TokenEndpoint;
        }

        public async Task<string> GetAccessTokenAsync(string email, string password, CancellationToken cancellationToken)
        {
            return await GetAccessTokenAsync(email, password, null, false, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> GetAccessTokenAsync(
            string email,
            string password,
            string clientIdOverride,
            CancellationToken cancellationToken)
        {
            return await GetAccessTokenAsync(email, password, clientIdOverride, false, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> GetAccessTokenAsync(
            string email,
            string password,
            string clientIdOverride,
            bool forceRefresh,
            CancellationToken cancellationToken)
        {
            // A blank override falls back to the configured client id. Otherwise it is trimmed, so
            // " abc" and "abc" share a cache entry.
            var effectiveClientId = string.IsNullOrWhiteSpace(clientIdOverride)
                ? TelnerioConfig.ClientId
                : clientIdOverride.Trim();

            // A null email becomes an empty string, so it gets its own cache key and is sent as an
            // empty username.
            var user = email ?? string.Empty;

            // The password is not part of the key. A changed password keeps getting the old token
            // until it expires, is forced to refresh, or InvalidateForUser runs.
            var cacheKey = $"{_tokenEndpoint}|{effectiveClientId}|{user}";
            // Lock-free fast path. forceRefresh skips every cache read, so a 401 retry always
            // posts for a new token.
            if (!forceRefresh && _tokenCacheByKey.TryGetValue(cacheKey, out var cached) && IsCachedTokenValid(cached))
                return cached.AccessToken;

            var gate = _tokenLocksByKey.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));

            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Second check under the gate: a caller that waited while another refreshed the
                // same key reuses that result instead of posting again.
                if (!forceRefresh && _tokenCacheByKey.TryGetValue(cacheKey, out cached) && IsCachedTokenValid(cached))
                    return cached.AccessToken;

                var form = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("client_id",  effectiveClientId),
                    new KeyValuePair<string, string>("grant_type", "password"),
                    new KeyValuePair<string, string>("username",   user),
                    new KeyValuePair<string, string>("password",   password ?? string.Empty)
                };

                using (var content = new FormUrlEncodedContent(form))
                using (var request = new HttpRequestMessage(HttpMethod.Post, _tokenEndpoint) { Content = content })
                {
                    request.Headers.TryAddWithoutValidation(
                        TelnerioConfig.TelnerioClientHeaderName, TelnerioConfig.TelnerioClientHeaderValue);

                    using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // Response body intentionally not included in the exception — it may contain
                            // echoed credentials (depending on server error handling) and would then
                            // surface in MemoQ log files.
                            _ = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }

                        // Throws HttpRequestException carrying only the status, never the body.
                        response.EnsureSuccessStatusCode();
                        var data = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                        var token = data.Value<string>("access_token");
                        if (string.IsNullOrWhiteSpace(token))
                            throw new InvalidOperationException("access_token not found in response");

                        var obtainedAtUtc = DateTime.UtcNow;
                        var expiresIn     = data.Value<long?>("expires_in");
                        // expires_in is in seconds. With expires_in 3600 the entry expires one
                        // hour after obtainedAtUtc.
                        var expiresAtUtc  = obtainedAtUtc.AddSeconds((expiresIn.HasValue && expiresIn.Value > 0)
                            ? expiresIn.Value
                            : TokenExpiryFallback.TotalSeconds);

                        // Written only after a token is parsed successfully, so a failed request
                        // leaves the previous entry untouched.
                        _tokenCacheByKey[cacheKey] = new TokenCacheEntry
                        {
                            AccessToken   = token,
                            ObtainedAtUtc = obtainedAtUtc,
                            ExpiresAtUtc  = expiresAtUtc
                        };

                        return token;
                    }
                }
            }
            finally
            {
                // Released in finally so a failed or cancelled request does not leave the key
                // locked for later callers.
                gate.Release();
            }
        }

        private static bool IsCachedTokenValid(TokenCacheEntry cached)
        {
            if (cached == null || string.IsNullOrWhiteSpace(cached.AccessToken))
                return false;

            var refreshAtUtc = cached.ExpiresAtUtc - TokenExpirySafetyBuffer;
            return DateTime.UtcNow < refreshAtUtc;
        }

        public static void InvalidateForUser(string email)
        {
            var user = email ?? string.Empty;
            var suffix = "|" + user;
            // The keys are snapshotted so removal is safe during iteration. The match is on the
            // trailing "|email" across all endpoints and client ids. The gates stay in place.
            foreach (var key in _tokenCacheByKey.Keys.ToArray())
            {
                if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    _tokenCacheByKey.TryRemove(key, out _);
            }
        }
    }
}
