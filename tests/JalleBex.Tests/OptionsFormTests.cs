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
                return server.DefaultReply(path, auth, body);
            };
            TestEnvironment environment = new TestEnvironment();
            List<string> boxes = new List<string>();

            PluginSettings saved = Dialog.Run(environment, null, boxes,
                form =>
                {
                    Dialog.Get<TextBox>(form, "tbBaseApiUrl").Text = server.Url;
                    Dialog.Get<TextBox>(form, "tbBaseAuthUrl").Text = server.Url + "auth";
                    Dialog.Get<TextBox>(form, "tbEmail").Text = "anna@x.test";
                    Dialog.Get<TextBox>(form, "tbPassword").Text = "secret";
                    Dialog.Call(form, "lnkAuthorize_LinkClicked", null, null);
                    return true;
                },
                form =>
                {
                    ComboBox organizations = Dialog.Get<ComboBox>(form, "cboOrganization");
                    if (organizations.Items.Count != 2 || Dialog.Get<CheckedListBox>(form, "lstMemories").Items.Count != 2)
                        return false;
                    organizations.SelectedIndex = 1;
                    return true;
                },
                form =>
                {
                    CheckedListBox memories = Dialog.Get<CheckedListBox>(form, "lstMemories");
                    if (!Dialog.Get<Button>(form, "btnOK").Enabled || memories.Items[0].ToString() != "M1" || ((MemoryItem)memories.Items[0]).Id != "globex-m1")
                        return false;
                    Dialog.Get<ComboBox>(form, "cboDomain").SelectedIndex = 1;
                    memories.SetItemChecked(0, true);
                    Dialog.Get<CheckedListBox>(form, "lstGlossaries").SetItemChecked(0, true);
                    return true;
                },
                form =>
                {
                    // A second check clears the first once the list has settled.
                    Dialog.Get<CheckedListBox>(form, "lstMemories").SetItemChecked(1, true);
                    Dialog.Get<CheckedListBox>(form, "lstGlossaries").SetItemChecked(1, true);
                    return true;
                },
                form =>
                {
                    if (Dialog.Get<CheckedListBox>(form, "lstMemories").CheckedItems.Count != 1)
                        return false;
                    Dialog.Get<Button>(form, "btnOK").PerformClick();
                    return true;
                });

            TelnerioMTGeneralSettings general = new TelnerioMTOptions(saved).GeneralSettings;
            Assert.Equal("globex", general.SelectedOrganizationClientName);
            Assert.Equal("globex-legal", general.Domain);
            Assert.Equal(new[] { "globex-m2" }, general.SelectedMemoryIds);
            Assert.Equal("globex-g2", general.SelectedGlossaryId);
            Assert.Equal("secret", new TelnerioMTOptions(saved).SecureSettings.Password);
            Assert.Equal(new[] { "availability" }, environment.Calls);
            Assert.Equal(new[] { "Authorization" }, boxes);
        }
    }
}
