/*
 * Covers JalleBexDirector's identity, icon and capability flags, its language-pair check, the
 * order in which TelnerioConfig looks up its settings, and the fallbacks LocalizationHelper uses
 * for texts. Initialize(null) is expected to leave the director activated.
 */
using System.Drawing;
using JalleBex;
using MemoQ.MTInterfaces;
using Xunit;

namespace JalleBex.Tests
{
    public class DirectorTests
    {
        [Fact]
        public void IdentityIconAndCapabilities()
        {
            JalleBexDirector director = new JalleBexDirector();
            director.Initialize(null);

            Assert.True(director.IsActivated);
            Assert.Equal("TelnerioMT", director.PluginID);
            Assert.Equal("Telnerio MT Plugin", director.FriendlyName);
            Assert.Equal("© Telnerio Sp. z o.o.", director.CopyrightText);
            Assert.Equal(new Size(256, 256), director.DisplayIcon.Size);
            Assert.True(director.InteractiveSupported && director.BatchSupported);
            Assert.False(director.StoringTranslationSupported || director.SupportFuzzyForwarding);
        }

        [Fact]
        public void LanguagePairsNeedTwoListedDifferentCodes()
        {
            // Each check uses a fresh director with no settings. Codes match case-insensitively
            // and may carry a region, as in EN-us and de-DE. The pair is refused when both codes
            // name the same language, when a code such as en-AU is not listed, or when a code is
            // null.
            bool Supported(string source, string target) => new JalleBexDirector().IsLanguagePairSupported(
                new LanguagePairSupportedParams { SourceLangCode = source, TargetLangCode = target });

            Assert.True(Supported("eng", "ger"));
            Assert.True(Supported("EN-us", "de-DE"));
            Assert.False(Supported("eng", "ENG"));
            Assert.False(Supported("en-AU", "de"));
            Assert.False(Supported(null, "de"));
        }

        [Fact]
        public void ConfigTakesEnvironmentThenAppSettingsThenDefault()
        {
            // These expectations assume the environment variables are unset, so the API base URL
            // falls back to its default and the glossaries URL comes from the test assembly's app
            // settings. Environment values are trimmed, an auth base URL with a trailing slash is
            // joined to the token path without a doubled slash, and the vcat URL is built from the
            // API base URL.
            Assert.Equal("https://apis.telnerio.example", TelnerioConfig.ApiBaseUrl);
            Assert.Equal("http://appsettings.test/glossaries", TelnerioConfig.GlossariesBaseUrl);
            using (new EnvVar("TELNERIO_GLOSSARIES_BASE_URL", " http://env.test/g "))
                Assert.Equal("http://env.test/g", TelnerioConfig.GlossariesBaseUrl);
            using (new EnvVar("TELNERIO_AUTH_BASE_URL", "http://env.test/realm/"))
                Assert.Equal("http://env.test/realm/protocol/openid-connect/token", TelnerioConfig.TokenEndpoint);
            using (new EnvVar("TELNERIO_API_BASE_URL", "http://env.test"))
                Assert.Equal("http://env.test/vcat", TelnerioConfig.VcatBaseUrl);
            using (new EnvVar("TELNERIO_CLIENT_ID", "own-client"))
                Assert.Equal("own-client", TelnerioConfig.ClientId);

            // Non-numeric, zero or negative values fall back to 10, while 7 is taken as given.
            foreach ((string raw, int expected) in new[] { ("abc", 10), ("0", 10), ("-5", 10), ("7", 7) })
            {
                using (new EnvVar("TELNERIO_MAX_SEGMENTS_PER_REQUEST", raw))
                    Assert.Equal(expected, TelnerioConfig.MaxSegmentsPerRequest);
            }
        }

        [Fact]
        public void TextsComeFromTheHostElseTheDefaultsElseTheKey()
        {
            // Mimics a host that resolves only OkButtonText and returns every other key in its
            // unresolved MTPlugin.TelnerioMT. form. Setting Environment on a throwaway director is
            // expected to reach the shared LocalizationHelper.Instance. From there, an unresolved
            // key falls back to the built-in default ("Cancel"), and a key with no default comes
            // back unchanged.
            TestEnvironment environment = new TestEnvironment
            {
                Texts = key => key == "OkButtonText" ? "Rendben" : "MTPlugin.TelnerioMT." + key
            };
            new JalleBexDirector().Environment = environment;

            Assert.Equal("Rendben", LocalizationHelper.Instance.GetResourceString("OkButtonText"));
            Assert.Equal("Cancel", LocalizationHelper.Instance.GetResourceString("CancelButtonText"));
            Assert.Equal("NoSuchText", LocalizationHelper.Instance.GetResourceString("NoSuchText"));
        }
    }
}
