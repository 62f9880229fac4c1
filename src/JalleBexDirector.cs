using MemoQ.Addins.Common.DataStructures;
using MemoQ.Addins.Common.Framework;
using MemoQ.MTInterfaces;
using JalleBex.Branding;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalleBex
{
    public class JalleBexDirector : PluginDirectorBase, IModule
    {
        /// <summary>
        /// Decoded once, on the first DisplayIcon read, and the same bitmap is returned on every
        /// later call; if the embedded icon cannot be loaded, BrandIcon yields a 1x1 bitmap rather
        /// than null.
        /// </summary>
        private static readonly Lazy<Bitmap> DisplayIconBitmap = new Lazy<Bitmap>(() => BrandIcon.LoadOriginal());

        public static string PluginId
        {
            get { return BrandSettings.PluginId; }
        }

        private IEnvironment environment = null;

        public JalleBexDirector() : base()
        {
        }

        public void Cleanup()
        {
        }

        public void Initialize(IModuleEnvironment env)
        {
        }

        public bool IsActivated
        {
            get { return true; }
        }

        public override bool InteractiveSupported
        {
            get { return true; }
        }

        public override bool BatchSupported
        {
            get { return true; }
        }

        public override bool StoringTranslationSupported
        {
            get { return false; }
        }

        public override bool SupportFuzzyForwarding
        {
            get { return false; }
        }

        public override string PluginID
        {
            get { return PluginId; }
        }

        public override string FriendlyName
        {
            get { return BrandSettings.FriendlyName; }
        }

        public override string CopyrightText
        {
            get { return BrandSettings.CopyrightText; }
        }

        public override Image DisplayIcon
        {
            get { return DisplayIconBitmap.Value; }
        }

        public override MemoQ.MTInterfaces.IEnvironment Environment
        {
            set
            {
                // Kept for EditOptions, which passes it to the options form and calls
                // PluginAvailabilityChanged on it.
                environment = value;
                LocalizationHelper.Instance.SetEnvironment(value);
            }
        }

        public override bool IsLanguagePairSupported(LanguagePairSupportedParams args)
        {
            return TelnerioLanguageSupport.IsLanguagePairSupported(args.SourceLangCode, args.TargetLangCode);
        }

        public override IEngine2 CreateEngine(CreateEngineParams args)
        {
            return new TelnerioMTEngine(args.SourceLangCode, args.TargetLangCode, args.PluginSettings);
        }

        public override PluginSettings EditOptions(IWin32Window parentForm, PluginSettings settings)
        {
            using (TelnerioMTOptionsForm dlg = new TelnerioMTOptionsForm(environment))
            {
                //Load current settings
                dlg.Options = new TelnerioMTOptions(settings);

                // Only OK replaces the settings and tells memoQ that availability may have
                // changed; any other result returns the settings passed in, unchanged.
                if (dlg.ShowDialog(parentForm) == DialogResult.OK)
                {
                    environment.PluginAvailabilityChanged();
                    return dlg.Options.GetSerializedSettings();
                }
                else
                {
                    return settings;
                }
            }
        }
    }
}
