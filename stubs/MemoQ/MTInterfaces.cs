// Stand-in for memoQ's plugin SDK (MemoQ.MTInterfaces): only the members the plugin calls, written
// from its callers. The real assemblies ship with the memoQ desktop program.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using MemoQ.Addins.Common.DataStructures;

namespace MemoQ.MTInterfaces
{
    public interface IEnvironment
    {
        string GetResourceString(string pluginId, string key);
        void PluginAvailabilityChanged();
    }

    public interface IEnvironment2 : IEnvironment
    {
        void ShowHelp(string topic);
    }

    public abstract class PluginDirectorBase
    {
        public abstract bool InteractiveSupported { get; }
        public abstract bool BatchSupported { get; }
        public abstract bool StoringTranslationSupported { get; }
        public abstract bool SupportFuzzyForwarding { get; }
        public abstract string PluginID { get; }
        public abstract string FriendlyName { get; }
        public abstract string CopyrightText { get; }
        public abstract Image DisplayIcon { get; }
        public abstract IEnvironment Environment { set; }
        public abstract bool IsLanguagePairSupported(LanguagePairSupportedParams args);
        public abstract IEngine2 CreateEngine(CreateEngineParams args);
        public abstract PluginSettings EditOptions(IWin32Window parentForm, PluginSettings settings);
    }

    public class LanguagePairSupportedParams
    {
        public string SourceLangCode;
        public string TargetLangCode;
        public PluginSettings PluginSettings;
    }

    public class CreateEngineParams
    {
        public string SourceLangCode;
        public string TargetLangCode;
        public PluginSettings PluginSettings;
    }

    /// <summary>
    /// The host stores the two parts apart: general settings may travel with a project, secure
    /// settings stay on this machine.
    /// </summary>
    public class PluginSettings
    {
        public string GeneralSettings;
        public string SecureSettings;

        public PluginSettings()
        {
        }

        public PluginSettings(string generalSettings, string secureSettings)
        {
            GeneralSettings = generalSettings;
            SecureSettings = secureSettings;
        }
    }

    /// <summary>
    /// Typed view of PluginSettings: each part is XML-serialized on its own.
    /// </summary>
    public abstract class PluginSettingsObject<TGeneral, TSecure>
        where TGeneral : class, new()
        where TSecure : class, new()
    {
        public TGeneral GeneralSettings { get; }
        public TSecure SecureSettings { get; }

        protected PluginSettingsObject(PluginSettings serializedSettings)
            : this(Deserialize<TGeneral>(serializedSettings?.GeneralSettings), Deserialize<TSecure>(serializedSettings?.SecureSettings))
        {
        }

        protected PluginSettingsObject(TGeneral generalSettings, TSecure secureSettings)
        {
            GeneralSettings = generalSettings ?? new TGeneral();
            SecureSettings = secureSettings ?? new TSecure();
        }

        public PluginSettings GetSerializedSettings()
        {
            return new PluginSettings(Serialize(GeneralSettings), Serialize(SecureSettings));
        }

        private static string Serialize<T>(T value)
        {
            using StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }

        private static T Deserialize<T>(string xml) where T : class, new()
        {
            if (string.IsNullOrWhiteSpace(xml))
                return new T();
            using StringReader reader = new StringReader(xml);
            return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public interface IEngine2 : IDisposable
    {
        int MaxDegreeOfParallelism { get; }
        Image SmallIcon { get; }
        bool SupportsFuzzyCorrection { get; }
        ISession CreateLookupSession();
        ISessionForStoringTranslations CreateStoreTranslationSession();
        void SetProperty(string name, string value);
    }

    public abstract class EngineBase : IEngine2
    {
        public abstract int MaxDegreeOfParallelism { get; }
        public abstract Image SmallIcon { get; }
        public abstract bool SupportsFuzzyCorrection { get; }
        public abstract ISession CreateLookupSession();
        public abstract ISessionForStoringTranslations CreateStoreTranslationSession();
        public abstract void SetProperty(string name, string value);
        public abstract void Dispose();
    }

    public interface ISession : IDisposable
    {
        TranslationResult TranslateCorrectSegment(Segment segm, Segment tmSource, Segment tmTarget);
        TranslationResult[] TranslateCorrectSegment(Segment[] segs, Segment[] tmSources, Segment[] tmTargets);
    }

    public interface ISessionForStoringTranslations : IDisposable
    {
    }

    public class TranslationResult
    {
        public Segment Translation;
        public double Confidence;
        public MTException Exception;
    }

    public class MTException : Exception
    {
        public string EnglishMessage { get; }

        public MTException(string message, string englishMessage, Exception innerException)
            : base(message, innerException)
        {
            EnglishMessage = englishMessage;
        }
    }
}
