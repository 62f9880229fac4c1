/*
 * Runs the options dialog end to end against a FakeTelnerio through Dialog.Run. Each test checks
 * what the dialog shows, which message boxes appear, which calls reach the host and what settings
 * come back. Each test scripts the dialog as a list of steps. A step that returns false is retried
 * on the next tick, so a step can wait for lists that fill after authorization. Private controls
 * and handlers are reached by name through Dialog.Get and Dialog.Call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JalleBex;
using MemoQ.MTInterfaces;
using Xunit;

namespace JalleBex.Tests
{
    public class OptionsFormTests
    {
        [Fact]
        public void AuthorizeOrganizationAndOkSaveTheSelections()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // Picks the organization from the bearer token. Only a token issued for client globex
            // gives globex-prefixed domains, memories and glossaries, so the ids show which login
            // fetched each list.
            server.Reply = (path, auth, body) =>
            {
                string org = auth?.Contains("tok-globex") == true ? "globex" : "acme";
                if (path.EndsWith("/clients"))
                    return (200, "[{\"organization_name\":\"Acme\",\"client_name\":\"acme\"},{\"organization_name\":\"Globex\",\"client_name\":\"globex\"}]");
                if (path.EndsWith("/domains"))
                    return (200, $"{{\"domains\":[\"{org}-legal\"]}}");
                if (path.EndsWith("/memories"))
                    return (200, $"{{\"memories\":[{{\"memory_id\":\"{org}-m1\",\"name\":\"M1\"}},{{\"memory_id\":\"{org}-m2\",\"name\":\"M2\"}}]}}");
                if (path.EndsWith("/glossary"))
                    return (200, $"{{\"glossaries\":[{{\"id\":\"{org}-g1\",\"display_name\":\"G1\"}},{{\"id\":\"{org}-g2\",\"display_name\":\"G2\"}}]}}");
                // Token requests and unknown paths fall through to the default login and 404
                // behaviour.
                return server.DefaultReply(path, auth, body);
            };
            TestEnvironment environment = new TestEnvironment();
            List<string> boxes = new List<string>();

            // Null settings make the dialog start empty, so the first step types in every
            // connection field.
            PluginSettings saved = Dialog.Run(environment, null, boxes,
                form =>
                {
                    Dialog.Get<TextBox>(form, "tbBaseApiUrl").Text = server.Url;
                    Dialog.Get<TextBox>(form, "tbBaseAuthUrl").Text = server.Url + "auth";
                    Dialog.Get<TextBox>(form, "tbEmail").Text = "anna@x.test";
                    Dialog.Get<TextBox>(form, "tbPassword").Text = "secret";
                    // Calls the click handler directly, with null for both the sender and the
                    // event args.
                    Dialog.Call(form, "lnkAuthorize_LinkClicked", null, null);
                    return true;
                },
                form =>
                {
                    ComboBox organizations = Dialog.Get<ComboBox>(form, "cboOrganization");
                    // Waits until both organizations and the acme memories have loaded.
                    if (organizations.Items.Count != 2 || Dialog.Get<CheckedListBox>(form, "lstMemories").Items.Count != 2)
                        return false;
                    // Index 1 is Globex, which triggers reloading the lists for that organization.
                    organizations.SelectedIndex = 1;
                    return true;
                },
                form =>
                {
                    CheckedListBox memories = Dialog.Get<CheckedListBox>(form, "lstMemories");
                    // Waits for the reload: OK must be enabled and the first memory must carry a
                    // globex id rather than an acme one.
                    if (!Dialog.Get<Button>(form, "btnOK").Enabled || memories.Items[0].ToString() != "M1" || ((MemoryItem)memories.Items[0]).Id != "globex-m1")
                        return false;
                    // The entry at index 1 is saved as globex-legal, as asserted below.
                    Dialog.Get<ComboBox>(form, "cboDomain").SelectedIndex = 1;
                    memories.SetItemChecked(0, true);
                    Dialog.Get<CheckedListBox>(form, "lstGlossaries").SetItemChecked(0, true);
                    return true;
                },
                form =>
                {
                    // A second check clears the first once the list has settled.
                    Dialog.Get<CheckedListBox>(form, "lstMemories").SetItemChecked(1, true);
                    // Same as for memories: checking G2 is expected to leave G1 unchecked, and
                    // only g2 is asserted as saved.
                    Dialog.Get<CheckedListBox>(form, "lstGlossaries").SetItemChecked(1, true);
                    return true;
                },
                form =>
                {
                    // Waits until the memory list has dropped the first check, so only M2 remains.
                    if (Dialog.Get<CheckedListBox>(form, "lstMemories").CheckedItems.Count != 1)
                        return false;
                    Dialog.Get<Button>(form, "btnOK").PerformClick();
                    return true;
                });

            // The returned settings are deserialized again to compare the saved selections.
            TelnerioMTGeneralSettings general = new TelnerioMTOptions(saved).GeneralSettings;
            Assert.Equal("globex", general.SelectedOrganizationClientName);
            Assert.Equal("globex-legal", general.Domain);
            Assert.Equal(new[] { "globex-m2" }, general.SelectedMemoryIds);
            Assert.Equal("globex-g2", general.SelectedGlossaryId);
            // The password survives the save in the secure settings.
            Assert.Equal("secret", new TelnerioMTOptions(saved).SecureSettings.Password);
            // The host hears exactly one availability call, from OK, and no other call.
            Assert.Equal(new[] { "availability" }, environment.Calls);
            // Only the authorize click raised a box; switching organization raised none.
            Assert.Equal(new[] { "Authorization" }, boxes);
        }

        [Fact]
        public void OkStaysDisabledWhenTheOrganizationListsFailToLoad()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // Only the acme organization exists. The domain, memory and glossary requests get 404
            // from DefaultReply, so those lists fail to load.
            server.Reply = (path, auth, body) => path.EndsWith("/clients")
                ? (200, "[{\"organization_name\":\"Acme\",\"client_name\":\"acme\"}]")
                : server.DefaultReply(path, auth, body);
            List<string> boxes = new List<string>();
            bool okEnabled = true;

            // The settings already point at the server with credentials, so authorizing needs no
            // typing.
            Dialog.Run(new TestEnvironment(), server.Options().GetSerializedSettings(), boxes,
                form =>
                {
                    Dialog.Call(form, "lnkAuthorize_LinkClicked", null, null);
                    return true;
                },
                form =>
                {
                    // Waits until both boxes have been answered and the authorize link is enabled
                    // again.
                    if (boxes.Count < 2 || !Dialog.Get<LinkLabel>(form, "lnkAuthorize").Enabled)
                        return false;
                    okEnabled = Dialog.Get<Button>(form, "btnOK").Enabled;
                    Dialog.Get<Button>(form, "btnCancel").PerformClick();
                    return true;
                });

            // Sorting by length, with the 13-character caption before the 19-character one, makes
            // the check independent of the order the two boxes came in.
            Assert.Equal(new[] { "Authorization", "Authorization error" }, boxes.OrderBy(b => b.Length));
            Assert.False(okEnabled);
        }

        [Fact]
        public void SavedSettingsAreShownUrlsUnlockAfterConfirmingAndHelpGoesToTheHost()
        {
            // The saved settings set no auth URL. The dialog shows its own value for that field,
            // as asserted below.
            TelnerioMTOptions options = new TelnerioMTOptions(
                new TelnerioMTGeneralSettings
                {
                    BaseApiUrl = "http://saved.test/api",
                    SelectedOrganizationName = "Acme",
                    SelectedOrganizationClientName = "acme",
                    Domain = "legal",
                    Formality = "informal",
                    SelectedMemories = { new MemoryItem { Id = "m1", Name = "Mem" } },
                    SelectedGlossary = new GlossaryItem { Id = "g1", DisplayName = "Glo" },
                },
                new TelnerioMTSecureSettings { Email = "anna@x.test", Password = "secret" });
            TestEnvironment environment = new TestEnvironment();
            List<string> boxes = new List<string>();
            List<string> shown = new List<string>();

            PluginSettings saved = Dialog.Run(environment, options.GetSerializedSettings(), boxes,
                form =>
                {
                    TextBox api = Dialog.Get<TextBox>(form, "tbBaseApiUrl");
                    // Joins every displayed value with "|" so that one string comparison covers
                    // them all.
                    shown.Add(string.Join("|", api.Text, Dialog.Get<TextBox>(form, "tbBaseAuthUrl").Text, Dialog.Get<TextBox>(form, "tbEmail").Text,
                        Dialog.Get<ComboBox>(form, "cboOrganization").Text, Dialog.Get<ComboBox>(form, "cboDomain").Text, Dialog.Get<ComboBox>(form, "cboFormality").Text,
                        Dialog.Get<CheckedListBox>(form, "lstMemories").CheckedItems[0], Dialog.Get<CheckedListBox>(form, "lstGlossaries").CheckedItems[0]));
                    Button edit = Dialog.Get<Button>(form, "btnEditUrls");
                    // The first click asks for confirmation in a box and unlocks the URL fields.
                    // The second click locks them again without a box, since only one box is
                    // asserted.
                    foreach (int click in new[] { 1, 2 })
                    {
                        shown.Add($"{api.ReadOnly} {edit.Text}");
                        edit.PerformClick();
                    }
                    shown.Add($"{api.ReadOnly} {edit.Text}");
                    // Help is sent to the host as "help telnerio-settings.html", before the
                    // availability call that OK makes.
                    Dialog.Get<Button>(form, "btnHelp").PerformClick();
                    Dialog.Get<Button>(form, "btnOK").PerformClick();
                    return true;
                });

            Assert.Equal(new[]
            {
                "http://saved.test/api|https://login.telnerio.example/realms/lmt|anna@x.test|Acme|legal|informal|Mem|Glo",
                "True Edit", "False Lock", "True Edit"
            }, shown);
            Assert.Equal(new[] { "Change service URLs?" }, boxes);
            Assert.Equal(new[] { "help telnerio-settings.html", "availability" }, environment.Calls);
            TelnerioMTGeneralSettings general = new TelnerioMTOptions(saved).GeneralSettings;
            // Pressing OK without edits saves the same selections that were loaded.
            Assert.Equal("acme|legal|informal|m1|g1", string.Join("|", general.SelectedOrganizationClientName, general.Domain, general.Formality,
                general.SelectedMemoryIds.Single(), general.SelectedGlossaryId));
        }

        [Fact]
        public void BlankPasswordWarnsRefusedLoginShowsTheErrorAndCancelKeepsTheSettings()
        {
            using FakeTelnerio server = new FakeTelnerio();
            // Every request, including login, is refused with 401.
            server.Reply = (path, auth, body) => (401, "");
            PluginSettings settings = server.Options().GetSerializedSettings();
            TestEnvironment environment = new TestEnvironment();
            List<string> boxes = new List<string>();

            PluginSettings result = Dialog.Run(environment, settings, boxes,
                form =>
                {
                    // The blank password raises the "Missing credentials" box without any request.
                    // Only the later "wrong" attempt reaches the token endpoint, as Assert.Single
                    // checks.
                    Dialog.Get<TextBox>(form, "tbPassword").Text = "";
                    Dialog.Call(form, "lnkAuthorize_LinkClicked", null, null);
                    Dialog.Get<TextBox>(form, "tbPassword").Text = "wrong";
                    Dialog.Call(form, "lnkAuthorize_LinkClicked", null, null);
                    return true;
                },
                form =>
                {
                    // Waits until both boxes have been answered before cancelling.
                    if (boxes.Count < 2)
                        return false;
                    Dialog.Get<Button>(form, "btnCancel").PerformClick();
                    return true;
                });

            // Cancel returns the exact settings instance that was passed in.
            Assert.Same(settings, result);
            Assert.Equal(new[] { "Missing credentials", "Authorization error" }, boxes);
            Assert.Single(server.BodiesTo("/token"));
            // Cancel makes no host call at all, not even availability.
            Assert.Empty(environment.Calls);
        }
    }
}
