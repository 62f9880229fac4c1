/*
 * Runs the translation path the way memoQ does: the director builds an engine from serialized
 * options, the engine opens a lookup session, and the session translates one batch against a
 * FakeTelnerio. TELNERIO_VCAT_BASE_URL points the second service at the same listener under /vcat
 * for the duration of each call. The tests check that tags round-trip and that the saved settings
 * appear in the payload. They also cover unparsable or blank replies and the switch to /vcat when
 * login is refused.
 */
using System.Linq;
using JalleBex;
using MemoQ.Addins.Common.DataStructures;
using MemoQ.Addins.Common.Utils;
using MemoQ.MTInterfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalleBex.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// One tag pair with id 1; Assert.Same checks that the results carry these same instances
        /// back.
        /// </summary>
        private static readonly InlineTag Open = new InlineTag(InlineTagTypes.Open, 1);
        private static readonly InlineTag Close = new InlineTag(InlineTagTypes.Close, 1);

        /// <summary>
        /// As memoQ runs a lookup: director, engine, session, one batch.
        /// </summary>
        private static TranslationResult[] Translate(FakeTelnerio server, TelnerioMTOptions options, params Segment[] segments)
        {
            using EnvVar vcat = new EnvVar("TELNERIO_VCAT_BASE_URL", server.Url + "vcat");
            using IEngine2 engine = new JalleBexDirector().CreateEngine(new CreateEngineParams
            {
                SourceLangCode = "eng",
                TargetLangCode = "ger",
                PluginSettings = options.GetSerializedSettings()
            });
            using ISession session = engine.CreateLookupSession();
            // The using declarations dispose the session, the engine and the variable in reverse
            // order once the results are returned.
            return session.TranslateCorrectSegment(segments, new Segment[segments.Length], new Segment[segments.Length]);
        }

        /// <summary>
        /// Serializes the translation to XML with its tags written as bpt/ept elements.
        /// </summary>
        private static string Xml(TranslationResult result) => SegmentXMLConverter.ConvertSegment2Xml(result.Translation, true, false);

        [Fact]
        public void BatchComesBackWithItsTagsTranslatedWithTheSavedSettings()
        {
            using FakeTelnerio server = new FakeTelnerio();
            TelnerioMTOptions options = server.Options();
            options.GeneralSettings.SelectedOrganizationClientName = "acme";
            options.GeneralSettings.Domain = "legal";
            options.GeneralSettings.Formality = "formal";
            options.GeneralSettings.SelectedMemories.Add(new MemoryItem { Id = "m1" });
            options.GeneralSettings.SelectedGlossary = new GlossaryItem { Id = "g1" };

            // The second segment contains "<" so the test can check escaping.
            TranslationResult[] results = Translate(server, options, new Segment("Hello ", Open, "world", Close), new Segment("a < b"));

            // DefaultReply only prefixed "DE:", so the tags went out as bpt/ept markup and came
            // back mapped onto the original tags.
            Assert.Equal("DE:Hello <bpt id=\"1\"/>world<ept id=\"1\"/>", Xml(results[0]));
            Assert.Same(Open, results[0].Translation.ITags[0]);
            // The "<" comes back escaped in the XML form.
            Assert.Equal("DE:a &lt; b", Xml(results[1]));
            // Replies that parse get a confidence of 1.
            Assert.All(results, r => Assert.Equal(1d, r.Confidence));
            JObject payload = JObject.Parse(server.BodiesTo("/processing/v2/translate").Single());
            Assert.Equal("legal", (string)payload["style"]);
            Assert.Equal("formal", (string)payload["formality"]);
            Assert.Equal("m1", (string)payload["tm_ids"].Single());
            Assert.Equal("g1", (string)payload["terminology_ids"].Single());
            Assert.Equal("eng|ger|True", $"{payload["source_lang"]}|{payload["target_lang"]}|{payload["handle_xml"]}");
            // The login used the selected organization's client name, acme, as client_id.
            Assert.StartsWith("Bearer tok-acme-", server.Requests.Last().Auth);
        }

        [Fact]
        public void UnparsableReplyIsPlainTextBlankOneIsTheSourceCopyAndLaterOnesKeepTheirPlace()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // Three replies in order: markup that does not parse, a blank string, and a valid
            // translation.
            server.Reply = (path, auth, body) => path.EndsWith("/translate")
                ? (200, "{\"segments\":[\"<b>kaputt\", \"\", \"DE:drei\"]}")
                : server.DefaultReply(path, auth, body);

            TranslationResult[] results = Translate(server, server.Options(), new Segment("broken ", Open), new Segment("left ", Close), new Segment("three"));

            // The unparsable reply is kept as plain text with the source segment's tag and gets
            // confidence 0.5.
            Assert.Equal("<b>kaputt", results[0].Translation.PlainText);
            Assert.Same(Open, results[0].Translation.ITags.Single());
            Assert.Equal(0.5, results[0].Confidence);
            // The blank reply becomes a copy of the source with confidence 0, and the third reply
            // still lands at index 2.
            Assert.Equal("left ", results[1].Translation.PlainText);
            Assert.Same(Close, results[1].Translation.ITags.Single());
            Assert.Equal(0d, results[1].Confidence);
            Assert.Equal("DE:drei", Xml(results[2]));
            Assert.All(results, r => Assert.Null(r.Exception));
        }

        [Fact]
        public void FailedPrimaryRequestFallsBackToVcatAndBothFailingMarksEverySegment()
        {
            using FakeTelnerio server = new FakeTelnerio();
            bool vcatFails = false;
            // Login always fails. The /vcat endpoint succeeds until vcatFails is set, and then
            // returns 400.
            server.Reply = (path, auth, body) =>
                path.EndsWith("/token") ? (401, "") :
                vcatFails ? (400, "{\"error\":\"no\"}") :
                (200, "{\"segments\":[\"V:Hallo <bpt id=\\\"1\\\"/>Welt<ept id=\\\"1\\\"/>\"]}");

            TranslationResult[] results = Translate(server, server.Options(password: "wrong"), new Segment("Hello ", Open, "world", Close));

            Assert.Equal("V:Hallo <bpt id=\"1\"/>Welt<ept id=\"1\"/>", Xml(results[0]));
            (string path, string auth, string body) = server.Requests.Last();
            Assert.Equal("/vcat/translate", path);
            // The /vcat request carries no Authorization header, and its body has exactly these
            // three properties in this order.
            Assert.Null(auth);
            Assert.Equal(new[] { "source_lang", "target_lang", "segments" }, JObject.Parse(body).Properties().Select(p => p.Name));

            vcatFails = true;
            // When both services fail, every segment in the batch gets an MTException naming the
            // HTTP status and no translation.
            results = Translate(server, server.Options(password: "wrong"), new Segment("one"), new Segment("two"));

            Assert.All(results, r => Assert.IsType<MTException>(r.Exception));
            Assert.Contains("HTTP 400", results[1].Exception.Message);
            Assert.All(results, r => Assert.Null(r.Translation));
        }
    }
}
