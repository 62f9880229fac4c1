// Stand-in for memoQ, the host program: it loads the plugin as memoQ would and runs its jobs, and
// does nothing more of memoQ's part.
// Usage: MemoQHost.exe [options | translate SRC TRG SEGMENT...]; segments in SegmentXMLConverter's
// notation, e.g. "Hello <bpt id=\"1\"/>world<ept id=\"1\"/>".
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using JalleBex;
using MemoQ.Addins.Common.DataStructures;
using MemoQ.Addins.Common.Framework;
using MemoQ.Addins.Common.Utils;
using MemoQ.MTInterfaces;

namespace MemoQHost
{
    internal class HostEnvironment : IEnvironment2, IModuleEnvironment
    {
        // The host has no texts of its own for the plugin, so every key comes back unresolved.
        public string GetResourceString(string pluginId, string key) => $"MTPlugin.{pluginId}.{key}";

        public void PluginAvailabilityChanged() => Console.WriteLine("host: plugin availability changed");

        public void ShowHelp(string topic) => Console.WriteLine($"host: help asked for {topic}");
    }

    internal static class Program
    {
        private const string SettingsFile = "memoq-host-settings.xml";

        [STAThread]
        private static int Main(string[] args)
        {
            HostEnvironment environment = new HostEnvironment();
            JalleBexDirector director = new JalleBexDirector();
            director.Initialize(environment);
            if (!director.IsActivated)
            {
                Console.WriteLine("The plugin is not activated.");
                return 1;
            }
            director.Environment = environment;

            Console.WriteLine($"{director.PluginID}: {director.FriendlyName}, {director.CopyrightText}");
            Console.WriteLine($"icon {director.DisplayIcon.Width}x{director.DisplayIcon.Height}, interactive {director.InteractiveSupported}, batch {director.BatchSupported}, " +
                $"storing translations {director.StoringTranslationSupported}, fuzzy forwarding {director.SupportFuzzyForwarding}");

            XmlSerializer serializer = new XmlSerializer(typeof(PluginSettings));
            PluginSettings settings = null;
            if (File.Exists(SettingsFile))
            {
                using StreamReader reader = new StreamReader(SettingsFile);
                settings = (PluginSettings)serializer.Deserialize(reader);
            }

            if (args.Length == 1 && args[0] == "options")
            {
                settings = director.EditOptions(null, settings);
                using (StreamWriter writer = new StreamWriter(SettingsFile))
                    serializer.Serialize(writer, settings);
                Console.WriteLine(settings?.GeneralSettings ?? "(no settings saved)");
                return 0;
            }
            if (args.Length < 4 || args[0] != "translate")
            {
                Console.WriteLine("Usage: MemoQHost.exe [options | translate SRC TRG SEGMENT...]");
                return args.Length == 0 ? 0 : 2;
            }

            string src = args[1], trg = args[2];
            bool supported = director.IsLanguagePairSupported(new LanguagePairSupportedParams { SourceLangCode = src, TargetLangCode = trg, PluginSettings = settings });
            Console.WriteLine($"{src} -> {trg}: {(supported ? "supported" : "not supported")}");
            if (!supported)
                return 1;

            Segment[] segments;
            try
            {
                segments = args.Skip(3).Select(ParseSegment).ToArray();
            }
            catch (Exception ex) when (ex is System.Xml.XmlException || ex is FormatException)
            {
                Console.WriteLine($"Not a segment in the notation (escape & < > as &amp; &lt; &gt;): {ex.Message}");
                return 2;
            }
            using IEngine2 engine = director.CreateEngine(new CreateEngineParams { SourceLangCode = src, TargetLangCode = trg, PluginSettings = settings });
            using ISession session = engine.CreateLookupSession();
            TranslationResult[] results = session.TranslateCorrectSegment(segments, new Segment[segments.Length], new Segment[segments.Length]);
            for (int i = 0; i < results.Length; i++)
            {
                Console.WriteLine(results[i].Exception != null
                    ? $"[{i}] error: {results[i].Exception.Message}"
                    : $"[{i}] {results[i].Confidence:0.0} {SegmentXMLConverter.ConvertSegment2Xml(results[i].Translation, true, false)}");
            }
            return 0;
        }

        // The tags named in the notation become the segment's inline tags.
        private static Segment ParseSegment(string xml)
        {
            string[] names = { "bpt", "ept", "ph" };
            InlineTag[] tags = Regex.Matches(xml, "<(bpt|ept|ph) id=\"(\\d+)\"/>").Cast<Match>()
                .Select(m => new InlineTag((InlineTagTypes)Array.IndexOf(names, m.Groups[1].Value), int.Parse(m.Groups[2].Value)))
                .ToArray();
            return SegmentXMLConverter.ConvertXML2Segment(xml, tags);
        }
    }
}
