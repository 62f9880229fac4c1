using JalleBex.Branding;
using System;
using System.Configuration;

namespace JalleBex
{
    /// <summary>
    /// Configuration settings for the Telnerio MT plugin. Brand-specific endpoints and defaults come from
    /// <see cref="BrandSettings"/>. Values can be overridden by environment variables or appSettings.
    /// </summary>
    internal static class TelnerioConfig
    {
        /// <summary>
        /// Header name and value come only from BrandSettings; unlike the URLs below, no
        /// environment or appSettings override is read.
        /// </summary>
        public static string TelnerioClientHeaderName
        {
            get { return BrandSettings.ClientHeaderName; }
        }

        public static string TelnerioClientHeaderValue
        {
            get { return BrandSettings.ClientHeaderValue; }
        }

        /// <summary>
        /// Base API URL.
        /// Override with env {ConfigPrefix}_API_BASE_URL or appSetting {ConfigPrefix}:ApiBaseUrl.
        /// </summary>
        public static string ApiBaseUrl
        {
            // Every property is re-read on each access and nothing is cached, so a changed
            // environment variable or appSetting applies on the next read.
            get { return GetSetting(BrandSettings.ConfigPrefix + "_API_BASE_URL", BrandSettings.ConfigPrefix + ":ApiBaseUrl", BrandSettings.DefaultApiBaseUrl); }
        }

        /// <summary>
        /// Base URL for Keycloak (OAuth2 token endpoint).
        /// Override with env {ConfigPrefix}_AUTH_BASE_URL or appSetting {ConfigPrefix}:AuthBaseUrl.
        /// </summary>
        public static string AuthBaseUrl
        {
            get { return GetSetting(BrandSettings.ConfigPrefix + "_AUTH_BASE_URL", BrandSettings.ConfigPrefix + ":AuthBaseUrl", BrandSettings.DefaultAuthBaseUrl); }
        }

        public static string ProcessingBaseUrl
        {
            // Defaults to the API base plus "processing", so overriding only the API base moves
            // this URL too. For example, a base ending in "/api/" gives ".../api/processing".
            // Setting this variable directly overrides it on its own.
            get { return GetSetting(BrandSettings.ConfigPrefix + "_PROCESSING_BASE_URL", BrandSettings.ConfigPrefix + ":ProcessingBaseUrl", UrlUtil.Combine(ApiBaseUrl, "processing")); }
        }

        public static string VectorSearchBaseUrl
        {
            get { return GetSetting(BrandSettings.ConfigPrefix + "_VECTOR_SEARCH_BASE_URL", BrandSettings.ConfigPrefix + ":VectorSearchBaseUrl", UrlUtil.Combine(ApiBaseUrl, "vector-search")); }
        }

        public static string GlossariesBaseUrl
        {
            get { return GetSetting(BrandSettings.ConfigPrefix + "_GLOSSARIES_BASE_URL", BrandSettings.ConfigPrefix + ":GlossariesBaseUrl", UrlUtil.Combine(ApiBaseUrl, "glossaries")); }
        }

        /// <summary>
        /// Fallback translation endpoint, used when the primary request fails.
        /// Override with env {ConfigPrefix}_VCAT_BASE_URL or appSetting {ConfigPrefix}:VcatBaseUrl.
        /// </summary>
        public static string VcatBaseUrl
        {
            get { return GetSetting(BrandSettings.ConfigPrefix + "_VCAT_BASE_URL", BrandSettings.ConfigPrefix + ":VcatBaseUrl", UrlUtil.Combine(ApiBaseUrl, "vcat")); }
        }

        public static string TokenEndpoint
        {
            // The token path is appended to AuthBaseUrl unless the full endpoint is set directly.
            get { return GetSetting(BrandSettings.ConfigPrefix + "_TOKEN_ENDPOINT", BrandSettings.ConfigPrefix + ":TokenEndpoint", UrlUtil.Combine(AuthBaseUrl, "protocol/openid-connect/token")); }
        }

        public static string ClientId
        {
            get { return GetSetting(BrandSettings.ConfigPrefix + "_CLIENT_ID", BrandSettings.ConfigPrefix + ":ClientId", BrandSettings.DefaultClientId); }
        }

        /// <summary>
        /// Max segments per processing request (conservative default). Override with env {ConfigPrefix}_MAX_SEGMENTS_PER_REQUEST or appSetting {ConfigPrefix}:MaxSegmentsPerRequest.
        /// </summary>
        public static int MaxSegmentsPerRequest
        {
            get { return GetIntSetting(BrandSettings.ConfigPrefix + "_MAX_SEGMENTS_PER_REQUEST", BrandSettings.ConfigPrefix + ":MaxSegmentsPerRequest", 10); }
        }

        /// <summary>
        /// Precedence is environment variable, then appSettings, then fallback. Whitespace-only
        /// values count as unset, and found values are trimmed.
        /// </summary>
        private static string GetSetting(string envVarName, string appSettingKey, string fallback)
        {
            var env = Environment.GetEnvironmentVariable(envVarName);
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();
            // ConfigurationManager throws when the config file is malformed. Swallowing that error
            // means a broken config falls back to the default instead of failing the caller.
            try
            {
                var app = ConfigurationManager.AppSettings[appSettingKey];
                if (!string.IsNullOrWhiteSpace(app))
                    return app.Trim();
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// A null fallback tells "not set" apart from a set value. Non-numeric, zero or negative
        /// values, such as "abc", "0" or "-5", all yield the fallback.
        /// </summary>
        private static int GetIntSetting(string envVarName, string appSettingKey, int fallback)
        {
            var raw = GetSetting(envVarName, appSettingKey, null);
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;
            int v;
            if (int.TryParse(raw, out v) && v > 0)
                return v;
            return fallback;
        }
    }
}
