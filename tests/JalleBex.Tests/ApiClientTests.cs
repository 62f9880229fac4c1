/*
 * Runs TelnerioApiClient and TelnerioTokenService against a FakeTelnerio server, then checks the
 * requests it recorded (Requests and BodiesTo). Swapping the server's Reply delegate injects
 * status codes and reply bodies, and any path not overridden falls through to DefaultReply. The
 * API tests cover batching by TELNERIO_MAX_SEGMENTS_PER_REQUEST, a single token refresh after 401,
 * retries on server errors, redaction of secrets in error messages and parsing of two reply
 * shapes. The token tests cover what the token cache is keyed on and how it is refreshed or
 * invalidated.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using JalleBex;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalleBex.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// Translates eng to ger for a fixed user; the empty-string arguments are the options that
        /// BatchesComeBackInOrderAndEmptyOptionsAreLeftOut expects to be left out of the payload.
        /// </summary>
        private static Task<string[]> Translate(FakeTelnerio server, params string[] segments)
        {
            using TelnerioApiClient client = new TelnerioApiClient(server.Options());
            return client.TranslateAsync("anna@x.test", "secret", "eng", "ger", segments, "", "auto", new[] { " " }, "", false);
        }

        /// <summary>
        /// Answers translate requests with the given statuses in turn, then translates.
        /// </summary>
        private static void TranslateStatuses(FakeTelnerio server, params int[] statuses)
        {
            // The counter is captured by the lambda and advances only on translate paths, because
            // the && short-circuits. With statuses {503, 408}, translate call 1 gets 503, call 2
            // gets 408 and call 3 the default reply. The injected body carries an access token and
            // a Bearer value so that redaction can be checked.
            int calls = 0;
            server.Reply = (path, auth, body) => path.EndsWith("/translate") && calls++ < statuses.Length
                ? (statuses[calls - 1], "{\"access_token\":\"leaked\",\"detail\":\"Bearer abc.def\"}")
                : server.DefaultReply(path, auth, body);
        }

        [Fact]
        public async Task BatchesComeBackInOrderAndEmptyOptionsAreLeftOut()
        {
            using FakeTelnerio server = new FakeTelnerio();
            using EnvVar batch = new EnvVar("TELNERIO_MAX_SEGMENTS_PER_REQUEST", "2");

            // With at most two segments per request, five segments go out in three requests (2, 2,
            // 1) and come back joined in their original order. The expected property list shows
            // that the empty options are absent, and a single /token body shows that one token
            // serves all three batches.
            string[] result = await Translate(server, "a", "b", "c", "d", "e");

            Assert.Equal(new[] { "DE:a", "DE:b", "DE:c", "DE:d", "DE:e" }, result);
            Assert.Equal(3, server.BodiesTo("/translate").Count);
            JObject payload = JObject.Parse(server.BodiesTo("/translate")[0]);
            Assert.Equal(new[] { "debug", "preserve_whitespace", "segments", "source_lang", "target_lang", "stream", "handle_xml" },
                payload.Properties().Select(p => p.Name));
            Assert.Single(server.BodiesTo("/token"));
        }

        [Fact]
        public async Task UnauthorizedGetsOneTokenRefreshThenFails()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // The expected request order is token, translate (401), token, translate, so
            // Requests[1] and Requests[3] must carry different Bearer headers, which shows that
            // the retry used the refreshed token. With two 401 replies the call fails, so the
            // client refreshes only once.
            TranslateStatuses(server, 401);

            Assert.Equal(new[] { "DE:a" }, await Translate(server, "a"));
            Assert.Equal(2, server.BodiesTo("/token").Count);
            Assert.NotEqual(server.Requests[1].Auth, server.Requests[3].Auth);

            TranslateStatuses(server, 401, 401);
            var error = await Assert.ThrowsAsync<TelnerioApiClient.TelnerioApiException>(() => Translate(server, "a"));
            Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        }

        [Fact]
        public async Task ServerErrorsAreRetriedUpToThreeAttemptsClientErrorsAreNotAndSecretsAreRedacted()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // 503 and then 408 are each retried, so the third attempt succeeds and three translate
            // bodies are recorded. Three 500 replies raise HttpRequestException after three
            // attempts, bringing the count from 3 to 6, while a 429 is sent once (6 to 7) and
            // raises TelnerioApiException.
            TranslateStatuses(server, 503, 408);
            Assert.Equal(new[] { "DE:a" }, await Translate(server, "a"));
            Assert.Equal(3, server.BodiesTo("/translate").Count);

            TranslateStatuses(server, 500, 500, 500);
            var transient = await Assert.ThrowsAnyAsync<HttpRequestException>(() => Translate(server, "a"));
            Assert.Equal(6, server.BodiesTo("/translate").Count);

            TranslateStatuses(server, 429);
            var error = await Assert.ThrowsAsync<TelnerioApiClient.TelnerioApiException>(() => Translate(server, "a"));
            Assert.Equal(7, server.BodiesTo("/translate").Count);
            foreach (string message in new[] { transient.Message, error.Message })
            {
                Assert.DoesNotContain("leaked", message);
                Assert.DoesNotContain("abc.def", message);
                Assert.Contains("\"access_token\":\"<redacted>\"", message);
            }
        }

        [Fact]
        public async Task OrganizationsUseTheBaseClientAndRepliesAreParsed()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // Of the three organizations, the one with an empty name and the one with no name are
            // expected to be dropped. The glossary reply uses the items/glossary_id/name shape,
            // and its entry without an id is expected to be dropped.
            string organizations = "[{\"organization_name\":\"Acme\",\"client_name\":\"acme\"},{\"organization_name\":\"\",\"client_name\":\"b\"},{\"client_name\":\"c\"}]";
            string glossaries = "{\"items\":[{\"glossary_id\":\"g1\",\"name\":\"One\"},{\"display_name\":\"no id\"}]}";
            // The lambda reads organizations and glossaries when it is called, so reassigning them
            // below changes the next replies.
            server.Reply = (path, auth, body) =>
                path.EndsWith("/clients") ? (200, organizations) :
                path.EndsWith("/glossary") ? (200, glossaries) :
                server.DefaultReply(path, auth, body);
            TelnerioMTOptions options = server.Options();
            options.GeneralSettings.SelectedOrganizationClientName = "acme";
            using TelnerioApiClient client = new TelnerioApiClient(options);

            OrganizationClient organization = (await client.GetOrganizationsAsync("anna@x.test", "secret")).Single();
            Assert.Equal("Acme|acme", organization.OrganizationName + "|" + organization.ClientName);
            // The organization list is fetched with the base client's token, while the glossary
            // list below uses the token of the selected organization's client, "acme".
            Assert.StartsWith("Bearer tok-lmt-client-memoq-", server.Requests.Last().Auth);

            GlossaryItem glossary = (await client.GetGlossariesAsync("anna@x.test", "secret")).Single();
            Assert.Equal("g1|One", glossary.Id + "|" + glossary.DisplayName);
            Assert.StartsWith("Bearer tok-acme-", server.Requests.Last().Auth);

            // Alternative reply shapes: an object holding an empty organizations array gives no
            // organizations, and a bare array using id/display_name still parses.
            organizations = "{\"organizations\":[]}";
            glossaries = "[{\"id\":\"g2\",\"display_name\":\"Two\"}]";
            Assert.Empty(await client.GetOrganizationsAsync("anna@x.test", "secret"));
            Assert.Equal("g2", (await client.GetGlossariesAsync("anna@x.test", "secret")).Single().Id);
        }
    }

    public class TokenServiceTests
    {
        [Fact]
        public async Task TokenIsReusedPerEndpointClientAndEmailUntilRefreshedOrInvalidated()
        {
            using FakeTelnerio server = new FakeTelnerio();
            TelnerioTokenService service = new TelnerioTokenService(new HttpClient(), server.Url + "token");

            string first = await service.GetAccessTokenAsync("a@x.test", "p", "c1", default);
            Assert.Equal(first, await service.GetAccessTokenAsync("A@X.test", "p", " c1", default));
            Assert.Equal(first, await new TelnerioTokenService(new HttpClient(), server.Url + "token").GetAccessTokenAsync("a@x.test", "p", "c1", default));
            Assert.NotEqual(first, await service.GetAccessTokenAsync("a@x.test", "p", "c2", default));
            Assert.NotEqual(first, await service.GetAccessTokenAsync("b@x.test", "p", "c1", default));
            Assert.NotEqual(first, await new TelnerioTokenService(new HttpClient(), server.Url + "realm2/token").GetAccessTokenAsync("a@x.test", "p", "c1", default));

            string refreshed = await service.GetAccessTokenAsync("a@x.test", "p", "c1", true, default);
            Assert.NotEqual(first, refreshed);
            Assert.Equal(refreshed, await service.GetAccessTokenAsync("a@x.test", "p", "c1", default));
            TelnerioTokenService.InvalidateForUser("a@x.test");
            Assert.NotEqual(refreshed, await service.GetAccessTokenAsync("a@x.test", "p", "c1", default));
            Assert.Equal(6, server.BodiesTo("/token").Count);
        }

        [Fact]
        public async Task RefusedLoginThrowsWithoutTheBody()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // Every request is refused with a body containing the password; the exception must
            // name the status but leave out the body.
            server.Reply = (path, auth, body) => (401, "{\"error\":\"wrong password hunter2\"}");
            TelnerioTokenService service = new TelnerioTokenService(new HttpClient(), server.Url + "token");

            var error = await Assert.ThrowsAsync<HttpRequestException>(() => service.GetAccessTokenAsync("a@x.test", "hunter2", "c1", default));

            Assert.Contains("401", error.Message);
            Assert.DoesNotContain("hunter2", error.Message);
        }
    }
}
