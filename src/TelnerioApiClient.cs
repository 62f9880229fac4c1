using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalleBex
{
    internal class TelnerioApiClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly TelnerioTokenService _tokenService;
        private readonly TelnerioMTOptions _options;
        private readonly string _baseApiUrl;
        private readonly string _processingBaseUrl;
        private readonly string _vectorSearchBaseUrl;
        private readonly string _glossariesBaseUrl;
        // One HttpClient is reused across the process so connections and TLS sessions are pooled.
        private static readonly TimeSpan DefaultHttpTimeout = TimeSpan.FromSeconds(120);
        private static readonly TimeSpan ConnectionLeaseTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Runs once, through the static SharedHttpClient initializer. SecurityProtocol is
        /// process-wide, so this also affects other HTTP users in the same process.
        /// </summary>
        private static HttpClient CreateSharedHttpClient()
        {
            // Enable TLS 1.2 and 1.3; fall back to TLS 1.2 alone if that fails
            try
            {
                // OR-ing keeps protocols already enabled. Tls13 can throw on runtimes that do not
                // support it, and that failure leads to the Tls12-only fallback.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                catch
                {
                    // Best-effort - may fail in restricted environments
                }
            }

            return new HttpClient
            {
                Timeout = DefaultHttpTimeout
            };
        }

        /// <summary>
        /// Sets the "ConnectionLeaseTimeout" to force connection recycling and prevent
        /// stale pooled sockets that can cause hangs during translation.  Operates on
        /// the <see cref="ServicePoint"/> for the given base URL's authority.
        /// </summary>
        private static void ApplyConnectionLease(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                return;
            try
            {
                var uri = new Uri(baseUrl);
                var sp  = ServicePointManager.FindServicePoint(uri);
                // Applied to a process-wide ServicePoint. Every client built for the same
                // authority re-sets the same 5 minute value.
                sp.ConnectionLeaseTimeout = (int)ConnectionLeaseTimeout.TotalMilliseconds;
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Exposes the HTTP status code when Telnerio responded but the status wasn't 2xx.
        /// </summary>
        public sealed class TelnerioApiException : Exception
        {

            public HttpStatusCode StatusCode
            {
                get;
            }

            public TelnerioApiException(HttpStatusCode statusCode, string message)
                : base(message)
            {
                StatusCode = statusCode;
            }
        }

        /// <summary>
        /// Group 1 keeps the key and opening quote, and the value up to the next quote is replaced.
        /// A value containing an escaped quote is only partly replaced.
        /// </summary>
        private static readonly Regex JsonSecretPattern = new Regex(
            "(\"(?:access_token|refresh_token|id_token|password)\"\\s*:\\s*\")[^\"]*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches Bearer tokens echoed in text. Characters outside the listed set end the match.
        /// </summary>
        private static readonly Regex BearerHeaderPattern = new Regex(
            @"\bBearer\s+[A-Za-z0-9._\-]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Length-cap applied before exception messages so a long HTML-error page doesn't flood them.
        private const int ResponseBodyTrimLength = 1500;
        /// <summary>
        /// Declared after the Regex and TimeSpan fields it does not use. CreateSharedHttpClient
        /// reads DefaultHttpTimeout, which is declared earlier, so initialization order holds.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = CreateSharedHttpClient();

        public TelnerioApiClient(TelnerioMTOptions options)
        {
            _httpClient   = SharedHttpClient;
            _options      = options;
            // The token service shares the pooled HttpClient. Its token cache is static, so
            // clients with the same endpoint, client id and email share tokens.
            var tokenEndpoint = options?.GeneralSettings?.GetTokenEndpoint() ?? TelnerioConfig.TokenEndpoint;
            _tokenService = new TelnerioTokenService(_httpClient, tokenEndpoint);
            _baseApiUrl   = string.IsNullOrWhiteSpace(options?.GeneralSettings?.BaseApiUrl)
                ? TelnerioConfig.ApiBaseUrl
                : options.GeneralSettings.BaseApiUrl.Trim();
            _processingBaseUrl   = options?.GeneralSettings?.GetProcessingUrl() ?? TelnerioConfig.ProcessingBaseUrl;
            _vectorSearchBaseUrl = options?.GeneralSettings?.GetVectorSearchUrl() ?? TelnerioConfig.VectorSearchBaseUrl;
            _glossariesBaseUrl   = options?.GeneralSettings?.GetGlossariesUrl() ?? TelnerioConfig.GlossariesBaseUrl;

            // Force connection recycling so stale pooled sockets don't cause hangs.
            ApplyConnectionLease(_baseApiUrl);
            ApplyConnectionLease(_processingBaseUrl);
            ApplyConnectionLease(_vectorSearchBaseUrl);
            ApplyConnectionLease(_glossariesBaseUrl);
            ApplyConnectionLease(tokenEndpoint);
        }

        private string GetSelectedOrganizationClientName()
        {
            // Dropdown is "Custom assets organization"; if empty, skip custom-organization header.
            return _options?.GeneralSettings?.SelectedOrganizationClientName;
        }

        private string GetBaseClientId()
        {
            return _options?.GeneralSettings?.GetClientId() ?? TelnerioConfig.ClientId;
        }

        /// <summary>
        /// Business calls authenticate as the selected organization's client name when one is set.
        /// Otherwise they use the base client id, so each choice has its own cached token.
        /// </summary>
        private string GetEffectiveClientIdForBusinessCalls()
        {
            var custom = GetSelectedOrganizationClientName();
            if (!string.IsNullOrWhiteSpace(custom))
                return custom.Trim();
            return GetBaseClientId();
        }

        private static void AddTelnerioClientHeader(HttpRequestMessage request)
        {
            request?.Headers?.TryAddWithoutValidation(
                TelnerioConfig.TelnerioClientHeaderName,
                TelnerioConfig.TelnerioClientHeaderValue);
        }

        /// <summary>
        /// Organizations are always listed with the base client id, whatever organization is
        /// selected, because this list is what the selection is made from.
        /// </summary>
        public async Task<OrganizationClient[]> GetOrganizationsAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            var token = await _tokenService.GetAccessTokenAsync(
                email,
                password,
                GetBaseClientId(),
                cancellationToken).ConfigureAwait(false);
            var url = UrlUtil.Combine(_baseApiUrl, "auth/v2/users/self/groups/clients");
            return await GetJsonAsync(url, token, ParseOrganizations, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string[]> GetDomainsAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            var token = await _tokenService.GetAccessTokenAsync(
                email,
                password,
                GetEffectiveClientIdForBusinessCalls(),
                cancellationToken).ConfigureAwait(false);
            var url = UrlUtil.Combine(_processingBaseUrl, "v2/domains");
            return await GetJsonAsync(url, token, ParseDomains, cancellationToken).ConfigureAwait(false);
        }

        public async Task<MemoryItem[]> GetMemoriesAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            var token = await _tokenService.GetAccessTokenAsync(
                email,
                password,
                GetEffectiveClientIdForBusinessCalls(),
                cancellationToken).ConfigureAwait(false);
            var url = UrlUtil.Combine(_vectorSearchBaseUrl, "v1/memories");
            return await GetJsonAsync(url, token, ParseMemories, cancellationToken).ConfigureAwait(false);
        }

        public async Task<GlossaryItem[]> GetGlossariesAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            var token = await _tokenService.GetAccessTokenAsync(
                email,
                password,
                GetEffectiveClientIdForBusinessCalls(),
                cancellationToken).ConfigureAwait(false);
            var url = UrlUtil.Combine(_glossariesBaseUrl, "v1/glossary");
            return await GetJsonAsync(url, token, ParseGlossaries, cancellationToken).ConfigureAwait(false);
        }

        private async Task<T> GetJsonAsync<T>(string url, string token, Func<string, T> parse, CancellationToken cancellationToken)
        {
            // The token is captured once, so retries of a GET reuse it. A 401 here is not retried
            // and ends up as TelnerioApiException.
            return await SendWithRetryAsync(async ct =>
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    AddTelnerioClientHeader(request);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        await EnsureSuccessOrThrowTransientAsync(response).ConfigureAwait(false);
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return parse(body);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Translate a batch of memoQ source segments into target-language strings.
        /// Segments are sent in batches of <see cref="TelnerioConfig.MaxSegmentsPerRequest"/>.
        /// A 401 response on a translate request triggers one retry with a freshly
        /// obtained token before the normal retry handling applies.
        /// </summary>
        public async Task<string[]> TranslateAsync(
            string email,
            string password,
            string sourceLang3,
            string targetLang3,
            System.Collections.Generic.IList<string> segments,
            string domain,
            string formality,
            System.Collections.Generic.IEnumerable<string> translationMemoryIds,
            string glossaryId,
            bool handleXml,
            CancellationToken cancellationToken = default)
        {
            // The input is copied once, so later changes to the caller's list do not affect
            // batching.
            var allSegments = segments != null ? segments.ToArray() : new string[0];
            // Pre-size the result array to avoid re-allocations during copy.
            var results = new string[allSegments.Length];
            // An empty input returns an empty array without requesting a token.
            if (allSegments.Length == 0)
                return results;

            // Reuse the cached token while it is still valid.
            var token = await _tokenService.GetAccessTokenAsync(
                email,
                password,
                GetEffectiveClientIdForBusinessCalls(),
                cancellationToken).ConfigureAwait(false);

            // The /v2/translate endpoint accepts many segments per call, so segments are sent in batches.
            var batchSize = TelnerioConfig.MaxSegmentsPerRequest;

            // Null or blank ids are dropped. An empty result leads to tm_ids being omitted.
            var ids = translationMemoryIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
            var glossaryIds = string.IsNullOrWhiteSpace(glossaryId) ? null : new[] { glossaryId };
            var translateUrl = UrlUtil.Combine(_processingBaseUrl, "v2/translate");
            // Null properties are left out of the JSON, so an empty domain, an "auto" or empty
            // formality, or no memories or glossary leave those fields out entirely.
            var jsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            int offset = 0;
            while (offset < allSegments.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var batchLength = Math.Min(batchSize, allSegments.Length - offset);
                var batch = new string[batchLength];
                Array.Copy(allSegments, offset, batch, 0, batchLength);

                var requestPayload = new
                {
                    debug = false,
                    preserve_whitespace = true,
                    segments = batch,
                    source_lang = sourceLang3,
                    target_lang = targetLang3,
                    stream = false,
                    style = string.IsNullOrEmpty(domain) ? null : domain,
                    formality = string.IsNullOrEmpty(formality) || formality == Formality.Auto ? null : formality,
                    tm_ids = ids != null && ids.Length > 0 ? ids : null,
                    terminology_ids = glossaryIds,
                    handle_xml = handleXml
                };

                // Serialized once per batch, so every retry and the 401 resend post identical
                // bytes.
                var json = JsonConvert.SerializeObject(requestPayload, jsonSettings);

                var batchResults = await SendWithRetryAsync(
                    async ct =>
                    {
                        HttpResponseMessage response = null;
                        try
                        {
                            // The 401 check needs the raw response, so success is checked only
                            // after it.
                            response = await SendTranslateRequestAsync(translateUrl, token, json, ct).ConfigureAwait(false);

                            // 401 on translate typically means the cached token is stale
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                // The 401 response is disposed before the refresh so its
                                // connection is freed. Nulling it stops finally from disposing it
                                // twice.
                                response.Dispose();
                                response = null;
                                // Refreshes only once per attempt. The new token replaces the
                                // captured variable, so later batches use it too.
                                token = await _tokenService.GetAccessTokenAsync(
                                    email,
                                    password,
                                    GetEffectiveClientIdForBusinessCalls(),
                                    forceRefresh: true,
                                    cancellationToken: ct).ConfigureAwait(false);
                                response = await SendTranslateRequestAsync(translateUrl, token, json, ct).ConfigureAwait(false);
                            }

                            // A second 401 after the refresh is not transient and surfaces as
                            // TelnerioApiException.
                            await EnsureSuccessOrThrowTransientAsync(response).ConfigureAwait(false);

                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Blank translations keep their place, so each one stays at its
                            // segment's position.
                            return ParseSegmentsArray(body);
                        }
                        finally
                        {
                            response?.Dispose();
                        }
                    },
                    cancellationToken).ConfigureAwait(false);

                // Copy the batch result into the pre-sized array at the correct offset
                var resultLength = Math.Min(batchResults.Length, batchLength);
                // Copies at most batchLength items. If the server returns fewer, the remaining
                // slots in results stay null.
                Array.Copy(batchResults, 0, results, offset, resultLength);

                // Advancing by batchSize is correct because only the last batch can be shorter,
                // and after it the loop ends.
                offset += batchSize;
            }

            return results;
        }

        /// <summary>
        /// Translates through the VCAT endpoint with the language pair alone: no token, settings
        /// or XML flag. Transient failures are retried like the other calls; the rest propagate.
        /// </summary>
        public static async Task<string[]> TranslateViaVcatAsync(
            string sourceLang3,
            string targetLang3,
            string[] segments,
            CancellationToken cancellationToken)
        {
            var url = UrlUtil.Combine(TelnerioConfig.VcatBaseUrl, "translate");
            var json = JsonConvert.SerializeObject(new
            {
                source_lang = sourceLang3,
                target_lang = targetLang3,
                segments = segments
            });

            return await SendWithRetryAsync(async ct =>
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") })
                {
                    AddTelnerioClientHeader(request);
                    using (var response = await SharedHttpClient.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        await EnsureSuccessOrThrowTransientAsync(response).ConfigureAwait(false);
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return ParseSegmentsArray(body);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a translate request via the raw request-message API and returns the
        /// response. Extracted to reuse for the 401-retry path.
        /// </summary>
        private async Task<HttpResponseMessage> SendTranslateRequestAsync(
            string url, string token, string json, CancellationToken cancellationToken)
        {
            // The request is not disposed on success. Only the failure path disposes it, and the
            // caller owns the response.
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            AddTelnerioClientHeader(request);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try
            {
                return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                request.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Verifies access by fetching the domains, then returns the supported memoQ language codes.
        /// </summary>
        public async Task<string[]> GetSupportedLanguagesAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            // Called only to check credentials and access. The domains themselves are discarded.
            await GetDomainsAsync(email, password, cancellationToken).ConfigureAwait(false);
            return TelnerioLanguageSupport.GetSupportedMemoQLanguageCodes();
        }

        private static async Task EnsureSuccessOrThrowTransientAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            string body = string.Empty;
            try
            {
                // A body that fails to read is reported as empty rather than hiding the status
                // code.
                body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch
            {
                // Some error responses may not have a body or may have invalid encoding
            }

            // Secrets are redacted before the body reaches an exception message, which may be
            // logged.
            body = SanitizeResponseBody(body);

            if (IsTransient(response.StatusCode))
            {
                // A subclass of HttpRequestException, so callers that catch HttpRequestException
                // also catch it after retries run out.
                throw new TransientHttpException(
                    response.StatusCode,
                    $"Transient HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }

            // Non-transient statuses, including 4xx, go straight to the caller with no retry.
            throw new TelnerioApiException(
                response.StatusCode,
                $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        }

        /// <summary>
        /// Strips obvious secrets (Bearer tokens, JSON access_token/refresh_token/id_token/password
        /// fields) from a response body before it gets surfaced in an exception message.
        /// Also caps length so huge HTML error pages don't flood logs.
        /// </summary>
        private static string SanitizeResponseBody(string body)
        {
            if (string.IsNullOrEmpty(body))
                return string.Empty;

            // Run before truncation, so a secret cut off at the length cap is already redacted.
            var redacted = JsonSecretPattern.Replace(body, "$1<redacted>\"");
            redacted = BearerHeaderPattern.Replace(redacted, "Bearer <redacted>");

            if (redacted.Length > ResponseBodyTrimLength)
                redacted = redacted.Substring(0, ResponseBodyTrimLength) + "…(truncated)";

            return redacted;
        }

        /// <summary>
        /// Runs a request up to 3 times, retrying transient failures.
        /// The delay between attempts starts at 500 ms and doubles, capped at 4 s.
        /// </summary>
        private static async Task<T> SendWithRetryAsync<T>(
            Func<CancellationToken, Task<T>> operation,
            CancellationToken cancellationToken)
        {
            // Delays run 500 ms and then 1000 ms. With three attempts the 4000 ms cap is never
            // reached.
            var delay = TimeSpan.FromMilliseconds(500);

            // On the third attempt no filter matches, so the exception propagates from there.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await operation(cancellationToken).ConfigureAwait(false);
                }
                catch (TransientHttpException) when (attempt < 3)
                {
                }
                catch (HttpRequestException ex) when (!(ex is TransientHttpException) && attempt < 3)
                {
                    // Network-level failure (DNS/connect/TLS reset) — transient by nature.
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < 3)
                {
                    // HttpClient.Timeout → surfaces as TaskCanceledException without
                    // the caller's token firing, so we treat it as transient too.
                }

                // Stops before waiting if the caller cancelled during the failed attempt.
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, 4000));
            }
        }

        private static bool IsTransient(HttpStatusCode code)
        {
            // 408 and 5xx are transient; all other statuses fail fast.
            if (code == HttpStatusCode.RequestTimeout)
                return true;
            // 429 is not treated as transient, so rate limiting is not retried.
            return (int)code >= 500;
        }

        private static OrganizationClient[] ParseOrganizations(string json)
        {
            // A non-array root gives an empty list instead of an error. Entries missing either
            // name are dropped.
            var token = JToken.Parse(json) as JArray;
            if (token == null)
                return Array.Empty<OrganizationClient>();

            return token
                .Select(x => new OrganizationClient
                {
                    OrganizationName = x.Value<string>("organization_name") ?? string.Empty,
                    ClientName = x.Value<string>("client_name") ?? string.Empty
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.OrganizationName) && !string.IsNullOrWhiteSpace(x.ClientName))
                .ToArray();
        }

        private static string[] ParseDomains(string json)
        {
            var root = JObject.Parse(json);
            return (root["domains"] as JArray)?
                .Select(t => t?.ToString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray() ?? Array.Empty<string>();
        }

        private static MemoryItem[] ParseMemories(string json)
        {
            var root = JObject.Parse(json);
            return (root["memories"] as JArray)?
                .Select(m => new MemoryItem
                {
                    Id = m.Value<string>("memory_id"),
                    Name = m.Value<string>("name")
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .ToArray() ?? Array.Empty<MemoryItem>();
        }

        private static GlossaryItem[] ParseGlossaries(string json)
        {
            var parsed = JToken.Parse(json);
            JArray arr = null;
            // The list may be wrapped under "glossaries" or "items", or be the root array. Ids
            // fall back from "id" to "glossary_id".
            if (parsed is JObject obj)
                arr = obj["glossaries"] as JArray ?? obj["items"] as JArray;
            else if (parsed is JArray jArr)
                arr = jArr;

            if (arr == null)
                return Array.Empty<GlossaryItem>();

            return arr
                .Select(g => new GlossaryItem
                {
                    Id = g.Value<string>("id") ?? g.Value<string>("glossary_id"),
                    DisplayName = g.Value<string>("display_name") ?? g.Value<string>("name")
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .ToArray();
        }

        private static string[] ParseSegmentsArray(string json)
        {
            var root = JObject.Parse(json);
            return (root["segments"] as JArray)?
                .Select(t => t?.ToString())
                .ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Marker exception for transient HTTP failures (408 and 5xx).
        /// Caught by SendWithRetryAsync so non-transient 4xx errors fail fast instead
        /// of looping three times.
        /// </summary>
        private sealed class TransientHttpException : HttpRequestException
        {
            /// <summary>
            /// Hides nothing on the base type and is not read by the retry logic.
            /// </summary>
            public HttpStatusCode StatusCode { get; }
            public TransientHttpException(HttpStatusCode statusCode, string message)
                : base(message)
            {
                StatusCode = statusCode;
            }
        }

        /// <summary>
        /// Disposes nothing, because the HttpClient is static and shared by every instance.
        /// </summary>
        public void Dispose()
        {
            // Shared HttpClient; do not dispose a static instance.
        }
    }
}
