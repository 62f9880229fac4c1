/*
 * Serves the plugin's UI strings from one shared instance. Once an environment has been set,
 * memoQ's resource lookup is tried first, and a built-in English table is used otherwise. The
 * environment comes from the plugin director's Environment setter, so calls made before that
 * setter runs get the built-in text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MemoQ.MTInterfaces;
using JalleBex.Branding;

namespace JalleBex
{
    /// <summary>
    /// Provides localization support for the Telnerio MT Plugin, using memoQ's built-in localization system.
    /// </summary>
    internal class LocalizationHelper
    {
        private static LocalizationHelper instance = new LocalizationHelper();
        private IEnvironment environment;

        private LocalizationHelper()
        {
        }

        public static LocalizationHelper Instance => instance;

        public void SetEnvironment(IEnvironment environment)
        {
            this.environment = environment;
        }

        /// <summary>
        /// Built when the singleton is constructed, so the caption embeds the friendly name of the
        /// active brand; entries containing {0} are format strings that callers fill in.
        /// </summary>
        private Dictionary<string, string> defaultTexts = new Dictionary<string, string>
        {
            // Option Form
            { "OptionsFormCaption", $"{BrandSettings.FriendlyName} settings" },
            { "BaseApiUrlLabelText", "API URL" },
            { "BaseAuthUrlLabelText", "Auth URL" },
            { "EmailLabelText", "Email" },
            { "PasswordLabelText", "Password" },
            { "AuthorizeLinkText", "Authorize and retrieve settings" },
            { "OrganizationLabelText", "Organization" },
            { "DomainLabelText", "Domain" },
            { "FormalityLabelText", "Formality" },
            { "MemoriesLabelText", "Translation Memories" },
            { "GlossariesLabelText", "Glossaries" },
            { "OkButtonText", "OK" },
            { "CancelButtonText", "Cancel" },
            { "HelpButtonText", "Help" },
            { "AuthorizationErrorCaption", "Authorization error" },
            { "AuthorizationErrorText", "There was an error during authorization with the service.\n\n{0}" },
            { "InvalidCredentialsCaption", "Authorization error" },
            { "InvalidCredentialsText", "Invalid email or password." },
            { "NetworkError", "A network error occurred ({0})" },
            { "MissingCredentialsText", "Please enter both email and password to authorize." },
            { "AuthorizationSuccessText", "Authorization successful! Settings have been retrieved." },
            { "AuthorizationSuccessCaption", "Authorization" },
            { "MissingCredentialsCaption", "Missing credentials" },
            // URL edit/lock toggle
            { "EditUrlsButtonText", "Edit" },
            { "LockUrlsButtonText", "Lock" },
            { "UnlockUrlsConfirmCaption", "Change service URLs?" },
            { "UnlockUrlsConfirmText", "Editing the API or Auth URL will redirect translations to a different server. Only change these values if you have been instructed to do so by support. Continue?" },
        };

        public string GetResourceString(string key)
        {
            // Without an environment this is null, and the lookup falls through to the built-in
            // table.
            string value = environment?.GetResourceString(JalleBexDirector.PluginId, key);

            // A returned value that starts with "MTPlugin.<plugin id>." is treated as having no
            // translation, and so is an empty one.
            if (!String.IsNullOrEmpty(value) && !value.StartsWith("MTPlugin." + JalleBexDirector.PluginId + "."))
            {
                return value;
            }

            if (defaultTexts.TryGetValue(key, out value))
            {
                return value;
            }

            // Final fallback for a key missing from both sources: an unknown key "Foo" is returned
            // as "Foo", while "OkButtonText" with no environment gives "OK".
            return key;
        }
    }
}
