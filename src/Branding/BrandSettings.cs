using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JalleBex.Branding
{
    /// <summary>
    /// Distribution brand selection. Brands share the plugin logic and differ only at
    /// build time.
    /// </summary>
    public enum BrandType
    {
        /// <summary>
        /// Order matters only if values are stored numerically; BrandSettings selects the brand by
        /// class, not by this enum.
        /// </summary>
        Telnerio,
        PONS,
    }

    /// <summary>
    /// All brand-specific values that alter what users see or which endpoints are contacted.
    /// The API contract and shared implementation are identical across brands.
    /// </summary>
    internal interface IBranding
    {
        /// <summary>Stable memoQ plugin id; must differ between brands so both can be installed side by side.</summary>
        string PluginId { get; }

        /// <summary>Name shown in the memoQ MT connections list.</summary>
        string FriendlyName { get; }

        string CopyrightText { get; }

        /// <summary>Prefix for per-user config keys.</summary>
        string ConfigPrefix { get; }

        string DefaultApiBaseUrl { get; }

        /// <summary>Keycloak realm base URL.</summary>
        string DefaultAuthBaseUrl { get; }

        /// <summary>OAuth client id.</summary>
        string DefaultClientId { get; }

        /// <summary>Header identifying API traffic originating from this memoQ plugin.</summary>
        string ClientHeaderName { get; }

        string ClientHeaderValue { get; }

        /// <summary>Manifest resource name of the 256x256 PNG icon for this brand.</summary>
        string IconResourceName { get; }
    }

    internal class TelnerioBranding : IBranding
    {
        public string PluginId => "TelnerioMT";
        public string FriendlyName => "Telnerio MT Plugin";
        public string CopyrightText => "© Telnerio Sp. z o.o.";
        public string ConfigPrefix => "TELNERIO";
        public string DefaultApiBaseUrl => "https://apis.telnerio.example";
        public string DefaultAuthBaseUrl => "https://login.telnerio.example/realms/lmt";
        public string DefaultClientId => "lmt-client-memoq";
        public string ClientHeaderName => "X-Telnerio-Client";
        public string ClientHeaderValue => "memoq";
        public string IconResourceName => "JalleBex.Images.Telnerio_L-Icon_256x256.png";
    }

    internal class PONSBranding : IBranding
    {
        public string PluginId => "PONSMT";
        public string FriendlyName => "Contoso MT Plugin";
        public string CopyrightText => "© Contoso Ltd";

        // Intentionally the same as Telnerio: both brands talk to the same backend via the same
        // OAuth client.
        public string ConfigPrefix => "TELNERIO";
        public string DefaultApiBaseUrl => "https://apis.telnerio.example";
        public string DefaultAuthBaseUrl => "https://login.telnerio.example/realms/lmt";
        public string DefaultClientId => "lmt-client-memoq";
        public string ClientHeaderName => "X-Telnerio-Client";
        public string ClientHeaderValue => "memoq";
        public string IconResourceName => "JalleBex.Images.PONS_Icon_256x256.png";
    }

    /// <summary>
    /// Static access point for the active brand. Brand selection applies to the whole
    /// assembly, so this resolves once and rest of the code reads these properties.
    /// </summary>
    internal static class BrandSettings
    {
        /// <summary>
        /// Brand is fixed here; switching brand means changing both this instance and ActiveBrand
        /// so they agree.
        /// </summary>
        public static readonly IBranding Current = new TelnerioBranding();
        public static BrandType ActiveBrand => BrandType.Telnerio;

        public static string PluginId => Current.PluginId;
        public static string FriendlyName => Current.FriendlyName;
        public static string CopyrightText => Current.CopyrightText;
        public static string ConfigPrefix => Current.ConfigPrefix;
        public static string DefaultApiBaseUrl => Current.DefaultApiBaseUrl;
        public static string DefaultAuthBaseUrl => Current.DefaultAuthBaseUrl;
        public static string DefaultClientId => Current.DefaultClientId;
        public static string ClientHeaderName => Current.ClientHeaderName;
        public static string ClientHeaderValue => Current.ClientHeaderValue;
        public static string IconResourceName => Current.IconResourceName;
    }

    /// <summary>
    /// Loads the embedded brand icon as a fresh bitmap on every call. Returns a new instance
    /// each time so callers own and dispose their own bitmap.
    /// </summary>
    internal static class BrandIcon
    {
        /// <summary>
        /// Missing or undecodable resources produce a 1x1 blank bitmap, never null.
        /// </summary>
        public static Bitmap LoadOriginal()
            => TryLoad(stream => { using Image img = Image.FromStream(stream); return new Bitmap(img); })
               ?? new Bitmap(1, 1);

        public static Bitmap LoadSized(int width, int height)
            => TryLoad(stream => { using Image img = Image.FromStream(stream); return new Bitmap(img, new Size(width, height)); })
               ?? new Bitmap(width, height);

        private static Bitmap TryLoad(Func<Stream, Bitmap> decode)
        {
            try
            {
                using Stream stream = OpenIconStream(Assembly.GetExecutingAssembly());
                // The decoder copies into a new Bitmap because the source stream is closed on
                // return.
                return stream is null ? null : decode(stream);
            }
            catch
            {
                // Any load or decode error yields null so callers can substitute a placeholder.
                return null;
            }
        }

        /// <summary>Resource manifest names are case-sensitive, so fall back to a suffix match.</summary>
        private static Stream OpenIconStream(Assembly assembly)
        {
            string resourceName = BrandSettings.IconResourceName;
            Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                return stream;
            }

            // The suffix match ignores case and picks the first resource whose name ends with the
            // icon's file name.
            string fileName = Path.GetFileName(resourceName);
            string match = assembly.GetManifestResourceNames()
                                   .FirstOrDefault(name => name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
            return match is null ? null : assembly.GetManifestResourceStream(match);
        }
    }
}
