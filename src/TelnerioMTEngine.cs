using MemoQ.MTInterfaces;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using JalleBex.Branding;

namespace JalleBex
{
	/// <summary>
	/// Main engine class for the Telnerio Machine Translation plugin.
	/// </summary>
	public class TelnerioMTEngine : EngineBase
	{
		/// <summary>
		/// Cached bitmap for the small icon to avoid repeated loading and image scaling operations.
		/// Loaded once per plugin lifetime.
		/// </summary>
		private static readonly Lazy<Bitmap> SmallIconBitmap = new Lazy<Bitmap>(() => BrandIcon.LoadSized(16, 16));

		private readonly string srcLangCode;
		private readonly string trgLangCode;
		private readonly PluginSettings pluginSettings;

		/// <summary>
		/// The engine keeps the raw PluginSettings. Options are parsed from them again for each
		/// session.
		/// </summary>
		public TelnerioMTEngine(string srcLangCode, string trgLangCode, PluginSettings pluginSettings)
		{
			this.srcLangCode = srcLangCode;
			this.trgLangCode = trgLangCode;
			this.pluginSettings = pluginSettings;
		}

		/// <summary>
		/// Returns the max degree of parallelism.
		/// </summary>
		public override int MaxDegreeOfParallelism
		{
			get
			{
				// This caps how many lookups the host may run at once against this engine.
				return 3;
			}
		}

		/// <summary>
		/// Creates an ISession object which performs the translation lookups.
		/// </summary>
		/// <returns>The session object which will perform machine translation lookups.</returns>
		public override ISession CreateLookupSession()
		{
			// Options are built per session, so edited settings take effect when the next session
			// is created.
			var options = new TelnerioMTOptions(pluginSettings);
			return new TelnerioMTSession(srcLangCode, trgLangCode, options);
		}

		/// <summary>
		/// Sets a property of the plugin. No properties are used.
		/// </summary>
		/// <param name="name">Name of the property</param>
		/// <param name="value">Value of the property</param>
		public override void SetProperty(string name, string value)
		{
		}

		/// <summary>
		/// Returns a GDI+ icon object, used by memoQ when displaying the plugin's name.
		/// </summary>
		public override Image SmallIcon
		{
			// One bitmap is shared by every engine for the plugin's lifetime, and Dispose does not
			// release it. Callers must not dispose the returned image.
			get { return SmallIconBitmap.Value; }
		}


		/// <summary>
		/// Returns whether online corrections are supported by Telnerio plugin (they are not).
		/// </summary>
		public override bool SupportsFuzzyCorrection
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Storing translations is not supported by this plugin.
		/// </summary>
		public override ISessionForStoringTranslations CreateStoreTranslationSession()
		{
			// Throws instead of returning null, so a caller that ignores the capability flags
			// fails loudly.
			throw new NotSupportedException("Storing translations is not supported by this plugin");
		}

		/// <summary>
		/// Fallback for a failed primary request: the texts go to the VCAT endpoint with only the
		/// language pair, so no settings or credentials are needed. Failures and cancellation
		/// propagate to the session.
		/// </summary>
		internal static Task<string[]> TryTranslateViaVcatAsync(string srcLangCode, string trgLangCode, string[] textsToTranslate, CancellationToken cancellationToken)
		{
			return TelnerioApiClient.TranslateViaVcatAsync(srcLangCode, trgLangCode, textsToTranslate, cancellationToken);
		}

		/// <summary>
		/// Releases any system resources used by this object.
		/// </summary>
		public override void Dispose()
		{
		}
	}
}
