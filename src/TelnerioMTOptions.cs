using MemoQ.MTInterfaces;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace JalleBex
{
    /// <summary>
    /// General settings are shareable and go into packages; secure settings hold the credentials
    /// and stay local. The base class keeps them apart.
    /// </summary>
    public class TelnerioMTOptions : PluginSettingsObject<TelnerioMTGeneralSettings, TelnerioMTSecureSettings>
    {
        /// <summary>
        /// Loads plugin settings from serialized settings
        /// </summary>
        public TelnerioMTOptions(PluginSettings serializedSettings)
            : base(serializedSettings)
        {
        }

        /// <summary>
        /// Creates plugin settings from general and secure settings objects
        /// </summary>
        public TelnerioMTOptions(TelnerioMTGeneralSettings generalSettings, TelnerioMTSecureSettings secureSettings)
            : base(generalSettings, secureSettings)
        {
        }
    }

    /// <summary>
    /// General Telnerio MT plugin settings. These settings are not considered secure and may be
    /// transferred in packages.
    /// </summary>
    public class TelnerioMTGeneralSettings
    {
        // XmlIgnore: these are computed/list views used for runtime and dropdowns, not persisted as settings.
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public List<string> SelectedMemoryIds
        {
            get
            {
                // A null list yields an empty list, and blank Ids are dropped. For example, Ids
                // "a", "" and "b" give ["a", "b"]. This value is computed, not persisted.
                return (SelectedMemories?
                    .Select(m => m.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList()) ?? new List<string>();
            }
        }

        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string SelectedGlossaryId
        {
            // The default GlossaryItem has an empty Id, so "no glossary" and a null glossary both
            // yield an empty string.
            get { return SelectedGlossary?.Id ?? string.Empty; }
        }

        /// <summary>
        /// Gets the effective processing endpoint URL.
        /// </summary>
        public string GetProcessingUrl()
        {
            // Only the base URL is used here. The per-endpoint overrides in TelnerioConfig, such as
            // ProcessingBaseUrl, are not consulted.
            return UrlUtil.Combine(EffectiveApiBaseUrl, "processing");
        }

        /// <summary>
        /// Gets the effective vector search endpoint URL.
        /// </summary>
        public string GetVectorSearchUrl()
        {
            return UrlUtil.Combine(EffectiveApiBaseUrl, "vector-search");
        }

        /// <summary>
        /// Gets the effective glossaries endpoint URL.
        /// </summary>
        public string GetGlossariesUrl()
        {
            return UrlUtil.Combine(EffectiveApiBaseUrl, "glossaries");
        }

        /// <summary>
        /// Gets the effective authentication token endpoint URL.
        /// </summary>
        public string GetTokenEndpoint()
        {
            // The TelnerioConfig.TokenEndpoint override is not consulted; the path is always
            // appended to the effective auth base.
            return UrlUtil.Combine(EffectiveAuthBaseUrl, "protocol/openid-connect/token");
        }

        /// <summary>
        /// Gets the effective client ID.
        /// </summary>
        public string GetClientId()
        {
            // A whitespace-only ClientId counts as unset. A set value is returned untrimmed.
            if (!string.IsNullOrWhiteSpace(ClientId))
                return ClientId;
            return TelnerioConfig.ClientId;
        }

        // Helper properties to get effective URLs (user-configured or default from TelnerioConfig).
        private string EffectiveApiBaseUrl =>
            !string.IsNullOrWhiteSpace(BaseApiUrl) ? BaseApiUrl : TelnerioConfig.ApiBaseUrl;

        /// <summary>
        /// An empty or whitespace BaseAuthUrl defers to TelnerioConfig, which itself applies
        /// environment and appSettings overrides.
        /// </summary>
        private string EffectiveAuthBaseUrl =>
            !string.IsNullOrWhiteSpace(BaseAuthUrl) ? BaseAuthUrl : TelnerioConfig.AuthBaseUrl;

        /// <summary>
        /// Base API URL.
        /// User can configure this in settings. Leave empty to use default from TelnerioConfig.
        /// </summary>
        public string BaseApiUrl = string.Empty;

        /// <summary>
        /// Base Authentication URL (Keycloak realm; the token path is appended).
        /// User can configure this in settings. Leave empty to use default from TelnerioConfig.
        /// </summary>
        public string BaseAuthUrl = string.Empty;

        /// <summary>
        /// OAuth2 client ID for Keycloak authentication.
        /// User can configure this in settings. Leave empty to use default from TelnerioConfig.
        /// </summary>
        public string ClientId = string.Empty;

        /// <summary>
        /// Cached selected organization/client pair persisted in plugin settings (export/import).
        /// </summary>
        public string SelectedOrganizationName = string.Empty;
        /// <summary>
        /// Persisted together with SelectedOrganizationName as one organization/client pair.
        /// </summary>
        public string SelectedOrganizationClientName = string.Empty;

        /// <summary>
        /// Selected domain. Empty string means no domain is selected.
        /// </summary>
        public string Domain = string.Empty;

        /// <summary>
        /// Formality level for translations: auto, formal, informal.
        /// </summary>
        public string Formality = JalleBex.Formality.Auto;

        /// <summary>
        /// Selected memories for inclusion in processing request.
        /// </summary>
        public List<MemoryItem> SelectedMemories = new List<MemoryItem>();

        /// <summary>
        /// Selected glossary to apply to translations.
        /// </summary>
        public GlossaryItem SelectedGlossary = new GlossaryItem();

        /// <summary>
        /// Cached memories from API for UI dropdown and request payload.
        /// </summary>
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public System.Collections.Generic.List<MemoryItem> AvailableMemories
            = new System.Collections.Generic.List<MemoryItem>();

        /// <summary>
        /// Cached glossaries from API for UI dropdown and request payload.
        /// </summary>
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public System.Collections.Generic.List<GlossaryItem> AvailableGlossaries
            = new System.Collections.Generic.List<GlossaryItem>();

        /// <summary>
        /// Cached domains for UI dropdown.
        /// </summary>
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string[] AvailableDomains = new string[] { };
    }

    /// <summary>
    /// Secure Telnerio MT plugin settings. These settings are considered secure and will never be
    /// transferred in projects.
    /// </summary>
    public class TelnerioMTSecureSettings
    {
        /// <summary>
        /// User's email address for Telnerio authentication.
        /// </summary>
        public string Email = string.Empty;

        /// <summary>
        /// User's password for Telnerio authentication.
        /// </summary>
        public string Password = string.Empty;
    }

    /// <summary>
    /// Represents a Translation Memory item with ID and name.
    /// </summary>
    public class MemoryItem
    {
        /// <summary>
        /// Unique identifier for the memory.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Display name of the memory.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Returns the display name of the memory for UI dropdowns.
        /// </summary>
        public override string ToString()
        {
            // Falls back to Id, so an item with a blank name still shows some text in a dropdown.
            return string.IsNullOrWhiteSpace(Name) ? Id : Name;
        }
    }

    /// <summary>
    /// Represents a Glossary item with ID and display name.
    /// </summary>
    public class GlossaryItem
    {
        /// <summary>
        /// Unique identifier for the glossary.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Display name of the glossary.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Returns the display name of the glossary for UI dropdowns.
        /// </summary>
        public override string ToString()
        {
            // Falls back to Id when DisplayName is blank.
            return string.IsNullOrWhiteSpace(DisplayName) ? Id : DisplayName;
        }
    }

    /// <summary>
    /// Represents an Organization/Client combination for runtime selection.
    /// </summary>
    public class OrganizationClient
    {
        /// <summary>
        /// Organization name.
        /// </summary>
        public string OrganizationName { get; set; } = string.Empty;

        /// <summary>
        /// Client name.
        /// </summary>
        public string ClientName { get; set; } = string.Empty;

        /// <summary>
        /// Returns display text for dropdown model.
        /// </summary>
        public override string ToString()
        {
            // ClientName is shown only when OrganizationName is blank; otherwise the client is not
            // visible in the text.
            return string.IsNullOrWhiteSpace(OrganizationName) ? ClientName : OrganizationName;
        }
    }
}
