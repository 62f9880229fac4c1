/*
 * Lets the user enter the service URLs and credentials, authorize against the API, then choose an
 * organization, domain, formality, memories and a glossary, and writes those choices back into
 * Options when the dialog closes with OK. OnLoad fills the controls from the saved Options, so the
 * dialog is usable without a network call. Clicking the authorize link runs authorizeCore,
 * handleAuthorizationFinished shows the result, and selecting an organization then fetches that
 * organization's lists in cboOrganization_SelectedIndexChanged. The authorizationResult field is
 * the state shared by these steps and by FormClosing, which persists it. The flags
 * isPopulatingOrganizations and isLoadingInventory coordinate the organization handler with the
 * authorization flow, so controls and OK come back only once pending requests are done.
 */
using JalleBex.Branding;
using MemoQ.MTInterfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalleBex
{
    public class TelnerioMTOptionsForm : Form
    {
        /// <summary>
        /// Host environment passed in by the caller; used only to decide whether help can be shown
        /// and to show it.
        /// </summary>
        private readonly IEnvironment environment;
        /// <summary>
        /// Result of the latest authorize attempt, null until the link is clicked. When it is
        /// non-null at an OK close, its credentials and lists replace those saved in Options. The
        /// organization handler refuses to fetch unless it reports success.
        /// </summary>
        private AuthorizationResult authorizationResult;
        /// <summary>
        /// True while handleAuthorizationFinished refills the organization combo, so selection
        /// changes raised during the rebuild do not start inventory fetches.
        /// </summary>
        private bool isPopulatingOrganizations;
        /// <summary>
        /// True from the moment an organization fetch starts until its finally block. It is set
        /// before the first await, so handleAuthorizationFinished, which triggers the fetch by
        /// setting SelectedIndex, sees it synchronously and leaves OK and the controls disabled.
        /// </summary>
        private bool isLoadingInventory;

        private System.ComponentModel.IContainer components;
        private GroupBox grpUrls;
        private Label lblBaseApiUrl;
        private Label lblBaseAuthUrl;
        private TextBox tbBaseApiUrl;
        private TextBox tbBaseAuthUrl;
        private Button btnEditUrls;
        private Label lblEmail;
        private Label lblPassword;
        private TextBox tbEmail;
        private TextBox tbPassword;
        private Button btnOK;
        private Button btnCancel;
        private LinkLabel lnkAuthorize;
        private ProgressBar progressBar;
        private Button btnHelp;
        private Label lblOrganization;
        private ComboBox cboOrganization;
        private Label lblDomain;
        private ComboBox cboDomain;
        private Label lblFormality;
        private ComboBox cboFormality;
        private GroupBox grpMemories;
        private CheckedListBox lstMemories;
        private GroupBox grpGlossaries;
        private CheckedListBox lstGlossaries;

        /// <summary>
        /// Must be assigned before the form loads: OnLoad reads Options.GeneralSettings and
        /// Options.SecureSettings without null checks, and FormClosing writes into the same objects
        /// on OK.
        /// </summary>
        public TelnerioMTOptions Options { get; set; }

        public TelnerioMTOptionsForm(IEnvironment environment)
        {
            // Controls must exist before localizeContent overwrites their initial texts with
            // localized strings.
            InitializeComponent();

            this.environment = environment;

            localizeContent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // A blank saved URL falls back to the brand default; whatever text ends up here is
            // what authorization and the organization fetch use, trimmed.
            tbBaseApiUrl.Text = String.IsNullOrWhiteSpace(Options.GeneralSettings.BaseApiUrl)
                ? BrandSettings.DefaultApiBaseUrl
                : Options.GeneralSettings.BaseApiUrl;
            tbBaseAuthUrl.Text = String.IsNullOrWhiteSpace(Options.GeneralSettings.BaseAuthUrl)
                ? BrandSettings.DefaultAuthBaseUrl
                : Options.GeneralSettings.BaseAuthUrl;
            // Assigning these texts raises TextChanged, which disables OK; OK is recomputed at the
            // end of OnLoad from the saved credentials, so these lines must stay before that one.
            tbEmail.Text = Options.SecureSettings.Email;
            tbPassword.Text = Options.SecureSettings.Password;

            // Seed combo boxes with previously saved selections so the
            // form isn't blank when reopening before re-authorizing.
            cboOrganization.Items.Clear();
            // A single placeholder organization built from the saved names. Selecting it raises
            // SelectedIndexChanged, but the handler returns because authorizationResult is still
            // null.
            if (!String.IsNullOrWhiteSpace(Options.GeneralSettings.SelectedOrganizationClientName) ||
                !String.IsNullOrWhiteSpace(Options.GeneralSettings.SelectedOrganizationName))
            {
                cboOrganization.Items.Add(new OrganizationClient
                {
                    OrganizationName = Options.GeneralSettings.SelectedOrganizationName ?? String.Empty,
                    ClientName = Options.GeneralSettings.SelectedOrganizationClientName ?? String.Empty,
                });
                cboOrganization.SelectedIndex = 0;
            }

            cboFormality.Items.AddRange(Formality.All);
            // Restores the saved formality by value; an unknown or null saved value leaves
            // SelectedIndex at -1, which falls back to the first entry.
            cboFormality.SelectedItem = Options.GeneralSettings.Formality;
            if (cboFormality.SelectedIndex == -1)
            {
                cboFormality.SelectedIndex = 0;
            }

            cboDomain.Items.Clear();
            // Index 0 is always an empty string meaning no domain, and it is what FormClosing
            // saves when nothing else is chosen.
            cboDomain.Items.Add(String.Empty);
            if (Options.GeneralSettings.AvailableDomains != null && Options.GeneralSettings.AvailableDomains.Length > 0)
            {
                cboDomain.Items.AddRange(Options.GeneralSettings.AvailableDomains);
                // Example: available {Legal, Medical} with saved Domain Medical gives items {"",
                // Legal, Medical} and selects index 2. A saved domain not in the list (string
                // equality, case-sensitive) selects nothing and falls back to index 0.
                cboDomain.SelectedItem = Options.GeneralSettings.Domain ?? String.Empty;
                if (cboDomain.SelectedIndex == -1)
                {
                    cboDomain.SelectedIndex = 0;
                }
            }
            else
            {
                // No server inventory yet — preserve the previously saved
                // selection as a standalone entry so the user can reopen
                // the form without having to re-authorize first.
                if (!String.IsNullOrWhiteSpace(Options.GeneralSettings.Domain))
                {
                    cboDomain.Items.Add(Options.GeneralSettings.Domain);
                    // Index 1 is the saved domain just added after the empty entry.
                    cboDomain.SelectedIndex = 1;
                }
                else
                {
                    cboDomain.SelectedIndex = 0;
                }
            }

            lstMemories.Items.Clear();
            var selectedMems = Options.GeneralSettings.SelectedMemories ?? new List<MemoryItem>();
            // Ids compare ignoring case and a null Id becomes the empty string, so a saved Id abc
            // checks an available memory whose Id is ABC.
            var selectedMemIds = new HashSet<string>(selectedMems.Select(m => m.Id ?? String.Empty), StringComparer.OrdinalIgnoreCase);
            if (Options.GeneralSettings.AvailableMemories != null && Options.GeneralSettings.AvailableMemories.Count > 0)
            {
                foreach (MemoryItem mem in Options.GeneralSettings.AvailableMemories)
                {
                    bool isChecked = selectedMemIds.Contains(mem.Id ?? String.Empty);
                    lstMemories.Items.Add(mem, isChecked);
                }
            }
            else
            {
                // No server inventory yet — show the saved selection as-is.
                foreach (MemoryItem mem in selectedMems)
                {
                    // Without an inventory every saved memory is listed already checked, so
                    // reopening and pressing OK saves the same selection.
                    lstMemories.Items.Add(mem, true);
                }
            }

            lstGlossaries.Items.Clear();
            // A missing saved glossary becomes an empty item so the Id checks below need no null
            // test.
            GlossaryItem selectedGlossary = Options.GeneralSettings.SelectedGlossary ?? new GlossaryItem();
            if (Options.GeneralSettings.AvailableGlossaries != null && Options.GeneralSettings.AvailableGlossaries.Count > 0)
            {
                foreach (GlossaryItem gls in Options.GeneralSettings.AvailableGlossaries)
                {
                    // A blank saved Id checks nothing, even when an available glossary also has a
                    // blank Id.
                    bool isChecked = !String.IsNullOrWhiteSpace(selectedGlossary.Id) &&
                        String.Equals(gls.Id, selectedGlossary.Id, StringComparison.OrdinalIgnoreCase);
                    lstGlossaries.Items.Add(gls, isChecked);
                }
            }
            else if (!String.IsNullOrWhiteSpace(selectedGlossary.Id))
            {
                // With no inventory, only a saved glossary with a non-blank Id is shown.
                lstGlossaries.Items.Add(selectedGlossary, true);
            }

            // The organization combo is enabled only when the saved placeholder was added.
            cboOrganization.Enabled = cboOrganization.Items.Count > 0;
            // OK starts enabled only when saved credentials exist; typing in either credential box
            // disables it again until a new authorization succeeds.
            btnOK.Enabled = !String.IsNullOrEmpty(Options.SecureSettings.Email) && !String.IsNullOrEmpty(Options.SecureSettings.Password);
            btnHelp.Enabled = isShowHelpSupported();
        }

        /// <summary>
        /// Replaces the initial texts with resource strings looked up by key. btnEditUrls gets the
        /// edit text here, matching the locked state the URL boxes start in.
        /// </summary>
        private void localizeContent()
        {
            this.Text = LocalizationHelper.Instance.GetResourceString("OptionsFormCaption");

            lblBaseApiUrl.Text = LocalizationHelper.Instance.GetResourceString("BaseApiUrlLabelText");
            lblBaseAuthUrl.Text = LocalizationHelper.Instance.GetResourceString("BaseAuthUrlLabelText");
            lblEmail.Text = LocalizationHelper.Instance.GetResourceString("EmailLabelText");
            lblPassword.Text = LocalizationHelper.Instance.GetResourceString("PasswordLabelText");
            lnkAuthorize.Text = LocalizationHelper.Instance.GetResourceString("AuthorizeLinkText");
            lblOrganization.Text = LocalizationHelper.Instance.GetResourceString("OrganizationLabelText");
            lblDomain.Text = LocalizationHelper.Instance.GetResourceString("DomainLabelText");
            lblFormality.Text = LocalizationHelper.Instance.GetResourceString("FormalityLabelText");
            grpMemories.Text = LocalizationHelper.Instance.GetResourceString("MemoriesLabelText");
            grpGlossaries.Text = LocalizationHelper.Instance.GetResourceString("GlossariesLabelText");
            btnOK.Text = LocalizationHelper.Instance.GetResourceString("OkButtonText");
            btnCancel.Text = LocalizationHelper.Instance.GetResourceString("CancelButtonText");
            btnHelp.Text = LocalizationHelper.Instance.GetResourceString("HelpButtonText");
            btnEditUrls.Text = LocalizationHelper.Instance.GetResourceString("EditUrlsButtonText");
        }

        private void tbEmailPassword_TextChanged(object sender, EventArgs e)
        {
            // Any edit to the credentials disables OK, so the dialog cannot be accepted with
            // credentials that have not been authorized. The link is enabled only when both boxes
            // are non-empty.
            lnkAuthorize.Enabled = !String.IsNullOrEmpty(tbEmail.Text) && !String.IsNullOrEmpty(tbPassword.Text);
            btnOK.Enabled = false;
        }

        private async void lnkAuthorize_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // setControlsEnabledState enables the link without looking at the text boxes, so empty
            // credentials are checked here as well.
            if (String.IsNullOrEmpty(tbEmail.Text) || String.IsNullOrEmpty(tbPassword.Text))
            {
                String caption = LocalizationHelper.Instance.GetResourceString("MissingCredentialsCaption");
                String text = LocalizationHelper.Instance.GetResourceString("MissingCredentialsText");
                MessageBox.Show(this, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // User explicitly requested a fresh authorization — discard any
            // cached token for this account so the next API call re-logs in
            // with whatever the user just typed.
            TelnerioTokenService.InvalidateForUser(tbEmail.Text);

            // Disabling the inputs, the link among them, shows the progress bar and blocks a
            // second authorization while this one is pending; Cancel stays enabled.
            setControlsEnabledState(false);
            btnOK.Enabled = false;
            // Clearing the organizations leaves no selected item, so any selection change raised
            // here ends at the handler's null-item check.
            cboOrganization.Items.Clear();
            cboDomain.Items.Clear();
            cboDomain.Items.Add(String.Empty);
            lstMemories.Items.Clear();
            lstGlossaries.Items.Clear();

            // The await resumes on the UI thread, so handleAuthorizationFinished can touch
            // controls directly; the form may have been closed meanwhile, which that method checks
            // first.
            authorizationResult = await authorizeCore(tbEmail.Text, tbPassword.Text, tbBaseApiUrl.Text, tbBaseAuthUrl.Text);

            handleAuthorizationFinished();
        }

        /// <summary>
        /// Builds throwaway options from the typed URLs and credentials rather than the saved ones,
        /// so authorization tests exactly what is on screen. Any exception from the client is
        /// captured in the result instead of propagating. The typed email and password are kept in
        /// the result even on failure.
        /// </summary>
        private async Task<AuthorizationResult> authorizeCore(String email, String password, String baseApiUrl, String baseAuthUrl)
        {
            AuthorizationResult authResult = new AuthorizationResult
            {
                Email = email,
                Password = password
            };

            try
            {
                TelnerioMTGeneralSettings gen = new TelnerioMTGeneralSettings
                {
                    BaseApiUrl = baseApiUrl?.Trim() ?? String.Empty,
                    BaseAuthUrl = baseAuthUrl?.Trim() ?? String.Empty,
                };
                TelnerioMTSecureSettings sec = new TelnerioMTSecureSettings
                {
                    Email = email,
                    Password = password,
                };
                TelnerioMTOptions tempOptions = new TelnerioMTOptions(gen, sec);

                using (TelnerioApiClient apiClient = new TelnerioApiClient(tempOptions))
                {
                    // Only login + organizations during authorize. Domains,
                    // memories and glossaries are organization-scoped, so
                    // they're fetched lazily after the user picks one.
                    authResult.AvailableOrganizations = await apiClient.GetOrganizationsAsync(email, password);
                    // Empty arrays, not null, so displayFreshInventory clears the lists and
                    // FormClosing has values to save if no organization fetch completes.
                    authResult.AvailableDomains = new String[0];
                    authResult.AvailableMemories = new MemoryItem[0];
                    authResult.AvailableGlossaries = new GlossaryItem[0];
                    authResult.AuthorizationSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                authResult.Exception = ex;
                authResult.AuthorizationSuccessful = false;
            }

            return authResult;
        }

        private void handleAuthorizationFinished()
        {
            // The form can be closed and disposed while the request is awaited; touching its
            // controls then would throw ObjectDisposedException.
            if (this.IsDisposed)
            {
                return;
            }

            if (authorizationResult.Exception != null)
            {
                String caption = LocalizationHelper.Instance.GetResourceString("AuthorizationErrorCaption");
                String text = LocalizationHelper.Instance.GetResourceString("AuthorizationErrorText");
                // The localized text receives the exception message as its first format argument.
                MessageBox.Show(this, String.Format(text, authorizationResult.Exception.Message), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (!authorizationResult.AuthorizationSuccessful)
            {
                String caption = LocalizationHelper.Instance.GetResourceString("InvalidCredentialsCaption");
                String text = LocalizationHelper.Instance.GetResourceString("InvalidCredentialsText");
                MessageBox.Show(this, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // Set before clearing and refilling so selection changes raised by the rebuild
                // return early; the finally block restores it even if adding fails.
                isPopulatingOrganizations = true;
                try
                {
                    cboOrganization.Items.Clear();
                    if (authorizationResult.AvailableOrganizations != null)
                    {
                        foreach (OrganizationClient org in authorizationResult.AvailableOrganizations)
                        {
                            cboOrganization.Items.Add(org);
                        }
                    }
                }
                finally
                {
                    isPopulatingOrganizations = false;
                }
                cboOrganization.Enabled = cboOrganization.Items.Count > 0;
                if (cboOrganization.Enabled)
                {
                    // Prefer the previously saved organization selection (preserved
                    // across reopens via GeneralSettings); fall back to the first
                    // entry so the user has a sensible default to build the
                    // inventory lists for.
                    String savedClientName = Options?.GeneralSettings?.SelectedOrganizationClientName;
                    int target = -1;
                    if (!String.IsNullOrWhiteSpace(savedClientName))
                    {
                        for (int i = 0; i < cboOrganization.Items.Count; i++)
                        {
                            OrganizationClient oc = cboOrganization.Items[i] as OrganizationClient;
                            if (oc != null && String.Equals(oc.ClientName, savedClientName, StringComparison.OrdinalIgnoreCase))
                            {
                                target = i;
                                break;
                            }
                        }
                    }
                    if (target < 0)
                    {
                        target = 0;
                    }
                    // The combo was just cleared, so this always changes the selection and runs
                    // the organization handler. That handler sets isLoadingInventory and starts
                    // fetching before control returns here at its first await.
                    cboOrganization.SelectedIndex = target;
                }

                // Clears the lists using the empty arrays from authorizeCore; a pending
                // organization fetch refills them after this method yields.
                displayFreshInventory(
                    authorizationResult.AvailableDomains,
                    authorizationResult.AvailableMemories,
                    authorizationResult.AvailableGlossaries);

                // While the organization's lists are still loading, OK waits for them: the
                // organization handler enables it once they have arrived.
                btnOK.Enabled = !isLoadingInventory;

                // Show a success popup so the user has explicit feedback that
                // the authorization round-trip completed.
                String successCaption = LocalizationHelper.Instance.GetResourceString("AuthorizationSuccessCaption");
                String successText = LocalizationHelper.Instance.GetResourceString("AuthorizationSuccessText");
                // The message box runs a modal loop, so the organization fetch may finish and
                // re-enable the controls while it is open; the check below reads
                // isLoadingInventory only afterwards.
                MessageBox.Show(this, successText, successCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // A pending inventory fetch enables the controls itself when it finishes.
            if (!isLoadingInventory)
            {
                // Reached when no fetch is pending: there are no organizations, the chosen one has
                // a blank client name, the fetch already finished, or authorization failed, in
                // which case OK stays disabled.
                setControlsEnabledState(true);
            }
        }

        /// <summary>
        /// Replaces the Domains, Memories and Glossaries lists with the
        /// supplied items and clears any prior selection. Used both when a
        /// fresh organization is picked and right after a new authorization.
        /// </summary>
        private void displayFreshInventory(String[] domains, MemoryItem[] memories, GlossaryItem[] glossaries)
        {
            cboDomain.Items.Clear();
            cboDomain.Items.Add(String.Empty);
            if (domains != null)
            {
                cboDomain.Items.AddRange(domains);
            }
            // Always selects the empty no-domain entry, discarding any earlier domain choice.
            cboDomain.SelectedIndex = 0;

            lstMemories.Items.Clear();
            if (memories != null)
            {
                foreach (MemoryItem m in memories)
                {
                    // Items are added unchecked, so after a fresh load nothing is selected until
                    // the user checks it.
                    lstMemories.Items.Add(m, false);
                }
            }

            lstGlossaries.Items.Clear();
            if (glossaries != null)
            {
                foreach (GlossaryItem g in glossaries)
                {
                    lstGlossaries.Items.Add(g, false);
                }
            }
        }

        /// <summary>
        /// Toggles every input that could start another request or change a selection. OK, Cancel
        /// and Help follow their own rules, so Cancel stays usable during requests. The progress
        /// bar is visible exactly while inputs are disabled.
        /// </summary>
        private void setControlsEnabledState(Boolean enabled)
        {
            tbEmail.Enabled = enabled;
            tbPassword.Enabled = enabled;
            lnkAuthorize.Enabled = enabled;
            btnEditUrls.Enabled = enabled;
            // Even when enabling, an empty organization combo stays disabled.
            cboOrganization.Enabled = enabled && cboOrganization.Items.Count > 0;
            cboDomain.Enabled = enabled;
            cboFormality.Enabled = enabled;
            lstMemories.Enabled = enabled;
            lstGlossaries.Enabled = enabled;
            progressBar.Visible = !enabled;
        }

        /// <summary>
        /// Fires when the user picks a different organization in the combo.
        /// Fetches domains, memories and glossaries scoped to the new
        /// organization and replaces the corresponding lists.
        /// </summary>
        private async void cboOrganization_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores selection changes raised while handleAuthorizationFinished rebuilds the
            // combo.
            if (isPopulatingOrganizations)
            {
                return;
            }

            // Placeholder selections from OnLoad and changes after a failed authorization end
            // here, so no fetch runs without a successful authorization.
            if (authorizationResult == null || !authorizationResult.AuthorizationSuccessful)
            {
                return;
            }

            OrganizationClient selectedOrg = cboOrganization.SelectedItem as OrganizationClient;
            // A cleared combo yields no selected item, and a blank client name gives nothing to
            // scope the requests to.
            if (selectedOrg == null || String.IsNullOrWhiteSpace(selectedOrg.ClientName))
            {
                return;
            }

            setControlsEnabledState(false);
            btnOK.Enabled = false;
            // Set before the first await so a caller that triggered this handler by setting
            // SelectedIndex sees it once control returns.
            isLoadingInventory = true;
            cboDomain.Items.Clear();
            cboDomain.Items.Add(String.Empty);
            lstMemories.Items.Clear();
            lstGlossaries.Items.Clear();

            try
            {
                // Options are scoped to the chosen organization and use the current URL texts.
                // Credentials come from the authorization, not from whatever is now in the text
                // boxes.
                TelnerioMTGeneralSettings gen = new TelnerioMTGeneralSettings
                {
                    BaseApiUrl = tbBaseApiUrl.Text?.Trim() ?? String.Empty,
                    BaseAuthUrl = tbBaseAuthUrl.Text?.Trim() ?? String.Empty,
                    SelectedOrganizationName = selectedOrg.OrganizationName ?? String.Empty,
                    SelectedOrganizationClientName = selectedOrg.ClientName ?? String.Empty,
                };
                TelnerioMTSecureSettings sec = new TelnerioMTSecureSettings
                {
                    Email = authorizationResult.Email,
                    Password = authorizationResult.Password,
                };
                TelnerioMTOptions tempOptions = new TelnerioMTOptions(gen, sec);

                using (TelnerioApiClient apiClient = new TelnerioApiClient(tempOptions))
                {
                    // The three requests run concurrently; if any fails, awaiting WhenAll throws
                    // and the catch block reports it, leaving the lists empty.
                    Task<String[]> domainsTask = apiClient.GetDomainsAsync(authorizationResult.Email, authorizationResult.Password);
                    Task<MemoryItem[]> memoriesTask = apiClient.GetMemoriesAsync(authorizationResult.Email, authorizationResult.Password);
                    Task<GlossaryItem[]> glossariesTask = apiClient.GetGlossariesAsync(authorizationResult.Email, authorizationResult.Password);

                    // ConfigureAwait(true) resumes on the UI thread, which the control updates
                    // after it require.
                    await Task.WhenAll(domainsTask, memoriesTask, glossariesTask).ConfigureAwait(true);

                    // Result does not block here because WhenAll has completed, and null replies
                    // become empty arrays. Storing them on authorizationResult is what FormClosing
                    // later saves.
                    authorizationResult.AvailableDomains = domainsTask.Result ?? new String[0];
                    authorizationResult.AvailableMemories = memoriesTask.Result ?? new MemoryItem[0];
                    authorizationResult.AvailableGlossaries = glossariesTask.Result ?? new GlossaryItem[0];

                    displayFreshInventory(
                        authorizationResult.AvailableDomains,
                        authorizationResult.AvailableMemories,
                        authorizationResult.AvailableGlossaries);
                }

                // OK is enabled only after a successful fetch. setControlsEnabledState in the
                // finally block does not touch it, so after an error OK stays disabled.
                btnOK.Enabled = true;
            }
            catch (Exception ex)
            {
                String caption = LocalizationHelper.Instance.GetResourceString("AuthorizationErrorCaption");
                String text = LocalizationHelper.Instance.GetResourceString("AuthorizationErrorText");
                MessageBox.Show(this, String.Format(text, ex.Message), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared before re-enabling; if handleAuthorizationFinished is still showing its
                // success box, it will then find no pending fetch and enable the controls again,
                // to the same state.
                isLoadingInventory = false;
                setControlsEnabledState(true);
            }
        }

        /// <summary>
        /// Only an OK close saves anything; Cancel or closing the window leaves Options as it was.
        /// Without a new authorization, authorizationResult is null, so the saved credentials and
        /// available lists stay untouched while selections are still read from the controls.
        /// </summary>
        private void TelnerioMTOptionsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                Options.GeneralSettings.BaseApiUrl = tbBaseApiUrl.Text?.Trim() ?? "";
                Options.GeneralSettings.BaseAuthUrl = tbBaseAuthUrl.Text?.Trim() ?? "";

                if (authorizationResult != null)
                {
                    Options.SecureSettings.Email = authorizationResult.Email;
                    Options.SecureSettings.Password = authorizationResult.Password;
                    Options.GeneralSettings.AvailableDomains = authorizationResult.AvailableDomains ?? new String[0];
                    Options.GeneralSettings.AvailableMemories = authorizationResult.AvailableMemories?.ToList() ?? new List<MemoryItem>();
                    Options.GeneralSettings.AvailableGlossaries = authorizationResult.AvailableGlossaries?.ToList() ?? new List<GlossaryItem>();
                }

                OrganizationClient selectedOrg = cboOrganization.SelectedItem as OrganizationClient;
                if (selectedOrg != null)
                {
                    Options.GeneralSettings.SelectedOrganizationName = selectedOrg.OrganizationName ?? String.Empty;
                    Options.GeneralSettings.SelectedOrganizationClientName = selectedOrg.ClientName ?? String.Empty;
                }

                // The empty first entry saves as an empty string, meaning no domain.
                Options.GeneralSettings.Domain = cboDomain.SelectedItem?.ToString() ?? "";
                String selectedFormalityLabel = cboFormality.SelectedItem?.ToString();
                // No formality selection saves as Auto.
                Options.GeneralSettings.Formality = String.IsNullOrEmpty(selectedFormalityLabel)
                    ? Formality.Auto
                    : selectedFormalityLabel;

                // Checked memories are copied into new items carrying only Id and Name, so the
                // saved settings do not hold the list's objects.
                Options.GeneralSettings.SelectedMemories = new List<MemoryItem>();
                for (int i = 0; i < lstMemories.Items.Count; i++)
                {
                    if (lstMemories.GetItemChecked(i))
                    {
                        MemoryItem mem = lstMemories.Items[i] as MemoryItem;
                        if (mem != null)
                        {
                            Options.GeneralSettings.SelectedMemories.Add(new MemoryItem
                            {
                                Id = mem.Id,
                                Name = mem.Name,
                            });
                        }
                    }
                }

                // Starts from an empty item, so saving with nothing checked stores an empty
                // glossary rather than keeping the previous one.
                Options.GeneralSettings.SelectedGlossary = new GlossaryItem();
                for (int i = 0; i < lstGlossaries.Items.Count; i++)
                {
                    if (lstGlossaries.GetItemChecked(i))
                    {
                        GlossaryItem gls = lstGlossaries.Items[i] as GlossaryItem;
                        if (gls != null)
                        {
                            // Glossaries can only ever be empty or a single
                            // item (see enforceSingleSelect).
                            Options.GeneralSettings.SelectedGlossary = new GlossaryItem
                            {
                                Id = gls.Id,
                                DisplayName = gls.DisplayName,
                            };
                            break; // Only one glossary allowed
                        }
                    }
                }
            }
        }

        private Boolean isShowHelpSupported()
        {
            // Checks the runtime type of the environment for an interface of that name, so a null
            // environment or one without it disables Help.
            return environment?.GetType().GetInterface("IEnvironment2") != null;
        }

        /// <summary>
        /// Does nothing when the environment does not implement IEnvironment2; the argument names
        /// the help page to open.
        /// </summary>
        private void btnHelp_Click(object sender, EventArgs e)
        {
            (environment as IEnvironment2)?.ShowHelp("telnerio-settings.html");
        }

        private void btnEditUrls_Click(object sender, EventArgs e)
        {
            // ReadOnly on the API box stands for the lock state of both URL boxes, which start
            // locked.
            if (tbBaseApiUrl.ReadOnly)
            {
                // Currently locked → confirm before unlocking.
                DialogResult confirm = MessageBox.Show(
                    this,
                    LocalizationHelper.Instance.GetResourceString("UnlockUrlsConfirmText"),
                    LocalizationHelper.Instance.GetResourceString("UnlockUrlsConfirmCaption"),
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                // Cancel (Button2) is the default button, so pressing Enter in the confirmation
                // keeps the URLs locked.
                if (confirm != DialogResult.OK)
                {
                    return;
                }

                tbBaseApiUrl.ReadOnly = false;
                tbBaseAuthUrl.ReadOnly = false;
                // The Window and Control background colors make the boxes look editable or locked.
                tbBaseApiUrl.BackColor = SystemColors.Window;
                tbBaseAuthUrl.BackColor = SystemColors.Window;
                btnEditUrls.Text = LocalizationHelper.Instance.GetResourceString("LockUrlsButtonText");
            }
            else
            {
                // Relocking needs no confirmation; the text already typed stays and is still used
                // and saved.
                tbBaseApiUrl.ReadOnly = true;
                tbBaseAuthUrl.ReadOnly = true;
                tbBaseApiUrl.BackColor = SystemColors.Control;
                tbBaseAuthUrl.BackColor = SystemColors.Control;
                btnEditUrls.Text = LocalizationHelper.Instance.GetResourceString("EditUrlsButtonText");
            }
        }

        /// <summary>
        /// Memories may only have one entry chosen at a time. When the user
        /// toggles a checkbox on, any other currently-checked items are
        /// unchecked silently. The user may still uncheck any item
        /// (including the previously active one) to return to the empty
        /// state.
        /// </summary>
        private void lstMemories_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            enforceSingleSelect(lstMemories, e);
        }

        /// <summary>
        /// Glossaries follow the same one-checked rule as memories, which FormClosing relies on
        /// when it saves only the first checked glossary.
        /// </summary>
        private void lstGlossaries_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            enforceSingleSelect(lstGlossaries, e);
        }

        /// <summary>
        /// Skips the cross-uncheck on Dispose / before the handle exists —
        /// otherwise a stray ItemCheck during shutdown can mutate list state
        /// after the form has started tearing down.
        /// </summary>
        private void enforceSingleSelect(CheckedListBox list, ItemCheckEventArgs e)
        {
            // ItemCheck is raised before the new state is applied. Only an item turning on needs
            // the others cleared, and the unchecks made by SetItemChecked below return here.
            if (e.NewValue != CheckState.Checked)
            {
                return;
            }

            // BeginInvoke needs a window handle, so without one the rule is skipped.
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                return;
            }

            // Unchecking waits until the current ItemCheck has finished, so the newly checked item
            // is applied first and SetItemChecked is not called inside the event still in
            // progress. Example: with item 0 checked, checking item 2 posts this work; it runs
            // after item 2 is checked and clears item 0.
            this.BeginInvoke((Action)(() =>
            {
                // The form may be disposed between posting the work and running it.
                if (this.IsDisposed)
                {
                    return;
                }

                for (int i = 0; i < list.Items.Count; ++i)
                {
                    if (i == e.Index)
                    {
                        continue;
                    }
                    if (list.GetItemChecked(i))
                    {
                        list.SetItemChecked(i, false);
                    }
                }
            }));
        }

        /// <summary>
        /// Disposes the component container only when called from Dispose, then lets the base class
        /// dispose the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls and wires their events. The URL boxes start read-only,
        /// and btnOK and btnCancel carry DialogResult values, so clicking either closes the dialog
        /// through FormClosing. AcceptButton and CancelButton map Enter and Esc to them, and
        /// localizeContent replaces the texts set here.
        /// </summary>
        private void InitializeComponent()
        {
            this.grpUrls = new GroupBox();
            this.lblBaseApiUrl = new Label();
            this.lblBaseAuthUrl = new Label();
            this.tbBaseApiUrl = new TextBox();
            this.tbBaseAuthUrl = new TextBox();
            this.btnEditUrls = new Button();
            this.lblEmail = new Label();
            this.lblPassword = new Label();
            this.tbEmail = new TextBox();
            this.tbPassword = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.lnkAuthorize = new LinkLabel();
            this.progressBar = new ProgressBar();
            this.btnHelp = new Button();
            this.lblOrganization = new Label();
            this.cboOrganization = new ComboBox();
            this.lblDomain = new Label();
            this.cboDomain = new ComboBox();
            this.lblFormality = new Label();
            this.cboFormality = new ComboBox();
            this.grpMemories = new GroupBox();
            this.lstMemories = new CheckedListBox();
            this.grpGlossaries = new GroupBox();
            this.lstGlossaries = new CheckedListBox();
            this.grpUrls.SuspendLayout();
            this.grpMemories.SuspendLayout();
            this.grpGlossaries.SuspendLayout();
            this.SuspendLayout();
            //
            // grpUrls
            //
            this.grpUrls.Controls.Add(this.lblBaseApiUrl);
            this.grpUrls.Controls.Add(this.lblBaseAuthUrl);
            this.grpUrls.Controls.Add(this.tbBaseApiUrl);
            this.grpUrls.Controls.Add(this.tbBaseAuthUrl);
            this.grpUrls.Controls.Add(this.btnEditUrls);
            this.grpUrls.Location = new Point(12, 6);
            this.grpUrls.Name = "grpUrls";
            this.grpUrls.Size = new Size(486, 75);
            this.grpUrls.TabIndex = 0;
            this.grpUrls.TabStop = false;
            this.grpUrls.Text = "API Configuration";
            //
            // lblBaseApiUrl
            //
            this.lblBaseApiUrl.Location = new Point(6, 22);
            this.lblBaseApiUrl.Name = "lblBaseApiUrl";
            this.lblBaseApiUrl.Size = new Size(100, 16);
            this.lblBaseApiUrl.TabIndex = 0;
            this.lblBaseApiUrl.Text = "API URL";
            //
            // lblBaseAuthUrl
            //
            this.lblBaseAuthUrl.Location = new Point(6, 48);
            this.lblBaseAuthUrl.Name = "lblBaseAuthUrl";
            this.lblBaseAuthUrl.Size = new Size(100, 16);
            this.lblBaseAuthUrl.TabIndex = 2;
            this.lblBaseAuthUrl.Text = "Auth URL";
            //
            // tbBaseApiUrl
            //
            this.tbBaseApiUrl.Location = new Point(112, 19);
            this.tbBaseApiUrl.Name = "tbBaseApiUrl";
            this.tbBaseApiUrl.ReadOnly = true;
            this.tbBaseApiUrl.Size = new Size(318, 20);
            this.tbBaseApiUrl.TabIndex = 1;
            this.tbBaseApiUrl.BackColor = SystemColors.Control;
            //
            // tbBaseAuthUrl
            //
            this.tbBaseAuthUrl.Location = new Point(112, 45);
            this.tbBaseAuthUrl.Name = "tbBaseAuthUrl";
            this.tbBaseAuthUrl.ReadOnly = true;
            this.tbBaseAuthUrl.Size = new Size(318, 20);
            this.tbBaseAuthUrl.TabIndex = 2;
            this.tbBaseAuthUrl.BackColor = SystemColors.Control;
            //
            // btnEditUrls
            //
            this.btnEditUrls.Location = new Point(436, 19);
            this.btnEditUrls.Name = "btnEditUrls";
            this.btnEditUrls.Size = new Size(44, 46);
            this.btnEditUrls.TabIndex = 3;
            this.btnEditUrls.Text = "Edit";
            this.btnEditUrls.UseVisualStyleBackColor = true;
            this.btnEditUrls.Click += new EventHandler(this.btnEditUrls_Click);
            //
            // lblEmail
            //
            this.lblEmail.Location = new Point(12, 94);
            this.lblEmail.Name = "lblEmail";
            this.lblEmail.Size = new Size(100, 16);
            this.lblEmail.TabIndex = 1;
            this.lblEmail.Text = "Email";
            //
            // lblPassword
            //
            this.lblPassword.Location = new Point(12, 122);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new Size(100, 16);
            this.lblPassword.TabIndex = 3;
            this.lblPassword.Text = "Password";
            //
            // tbEmail
            //
            this.tbEmail.Location = new Point(118, 91);
            this.tbEmail.Name = "tbEmail";
            this.tbEmail.Size = new Size(300, 20);
            this.tbEmail.TabIndex = 2;
            this.tbEmail.TextChanged += new EventHandler(this.tbEmailPassword_TextChanged);
            //
            // tbPassword
            //
            this.tbPassword.Location = new Point(118, 119);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new Size(300, 20);
            this.tbPassword.TabIndex = 4;
            this.tbPassword.TextChanged += new EventHandler(this.tbEmailPassword_TextChanged);
            //
            // btnOK
            //
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(262, 432);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 12;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            //
            // btnCancel
            //
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(343, 432);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 13;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            //
            // lnkAuthorize
            //
            this.lnkAuthorize.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 238);
            this.lnkAuthorize.LinkBehavior = LinkBehavior.NeverUnderline;
            this.lnkAuthorize.LinkColor = Color.FromArgb(0, 0, 192);
            this.lnkAuthorize.Location = new Point(12, 153);
            this.lnkAuthorize.Name = "lnkAuthorize";
            this.lnkAuthorize.Size = new Size(486, 20);
            this.lnkAuthorize.TabIndex = 5;
            this.lnkAuthorize.TabStop = true;
            this.lnkAuthorize.Text = "Authorize and retrieve settings";
            this.lnkAuthorize.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkAuthorize_LinkClicked);
            //
            // progressBar
            //
            this.progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.progressBar.Location = new Point(12, 437);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(200, 12);
            this.progressBar.Style = ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 14;
            this.progressBar.Visible = false;
            //
            // btnHelp
            //
            this.btnHelp.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnHelp.Location = new Point(424, 432);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new Size(75, 23);
            this.btnHelp.TabIndex = 14;
            this.btnHelp.Text = "&Help";
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Click += new EventHandler(this.btnHelp_Click);
            //
            // lblOrganization
            //
            this.lblOrganization.Location = new Point(12, 181);
            this.lblOrganization.Name = "lblOrganization";
            this.lblOrganization.Size = new Size(100, 16);
            this.lblOrganization.TabIndex = 6;
            this.lblOrganization.Text = "Organization";
            //
            // cboOrganization
            //
            this.cboOrganization.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboOrganization.FormattingEnabled = true;
            this.cboOrganization.Location = new Point(118, 178);
            this.cboOrganization.Name = "cboOrganization";
            this.cboOrganization.Size = new Size(300, 21);
            this.cboOrganization.TabIndex = 7;
            this.cboOrganization.SelectedIndexChanged += new EventHandler(this.cboOrganization_SelectedIndexChanged);
            //
            // lblDomain
            //
            this.lblDomain.Location = new Point(12, 211);
            this.lblDomain.Name = "lblDomain";
            this.lblDomain.Size = new Size(100, 16);
            this.lblDomain.TabIndex = 8;
            this.lblDomain.Text = "Domain";
            //
            // cboDomain
            //
            this.cboDomain.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboDomain.FormattingEnabled = true;
            this.cboDomain.Location = new Point(118, 208);
            this.cboDomain.Name = "cboDomain";
            this.cboDomain.Size = new Size(200, 21);
            this.cboDomain.TabIndex = 9;
            //
            // lblFormality
            //
            this.lblFormality.Location = new Point(12, 241);
            this.lblFormality.Name = "lblFormality";
            this.lblFormality.Size = new Size(100, 16);
            this.lblFormality.TabIndex = 10;
            this.lblFormality.Text = "Formality";
            //
            // cboFormality
            //
            this.cboFormality.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboFormality.FormattingEnabled = true;
            this.cboFormality.Location = new Point(118, 238);
            this.cboFormality.Name = "cboFormality";
            this.cboFormality.Size = new Size(200, 21);
            this.cboFormality.TabIndex = 11;
            //
            // grpMemories
            //
            this.grpMemories.Controls.Add(this.lstMemories);
            this.grpMemories.Location = new Point(12, 271);
            this.grpMemories.Name = "grpMemories";
            this.grpMemories.Size = new Size(240, 150);
            this.grpMemories.TabIndex = 12;
            this.grpMemories.TabStop = false;
            this.grpMemories.Text = "Translation Memories";
            //
            // lstMemories
            //
            this.lstMemories.CheckOnClick = true;
            this.lstMemories.Dock = DockStyle.Fill;
            this.lstMemories.FormattingEnabled = true;
            this.lstMemories.IntegralHeight = false;
            this.lstMemories.Location = new Point(3, 16);
            this.lstMemories.Name = "lstMemories";
            this.lstMemories.ScrollAlwaysVisible = true;
            this.lstMemories.Size = new Size(234, 131);
            this.lstMemories.TabIndex = 0;
            this.lstMemories.ItemCheck += new ItemCheckEventHandler(this.lstMemories_ItemCheck);
            //
            // grpGlossaries
            //
            this.grpGlossaries.Controls.Add(this.lstGlossaries);
            this.grpGlossaries.Location = new Point(258, 271);
            this.grpGlossaries.Name = "grpGlossaries";
            this.grpGlossaries.Size = new Size(240, 150);
            this.grpGlossaries.TabIndex = 13;
            this.grpGlossaries.TabStop = false;
            this.grpGlossaries.Text = "Glossaries";
            //
            // lstGlossaries
            //
            this.lstGlossaries.CheckOnClick = true;
            this.lstGlossaries.Dock = DockStyle.Fill;
            this.lstGlossaries.FormattingEnabled = true;
            this.lstGlossaries.IntegralHeight = false;
            this.lstGlossaries.Location = new Point(3, 16);
            this.lstGlossaries.Name = "lstGlossaries";
            this.lstGlossaries.ScrollAlwaysVisible = true;
            this.lstGlossaries.Size = new Size(234, 131);
            this.lstGlossaries.TabIndex = 0;
            this.lstGlossaries.ItemCheck += new ItemCheckEventHandler(this.lstGlossaries_ItemCheck);
            //
            // TelnerioMTOptionsForm
            //
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(510, 467);
            this.Controls.Add(this.grpGlossaries);
            this.Controls.Add(this.grpMemories);
            this.Controls.Add(this.cboFormality);
            this.Controls.Add(this.lblFormality);
            this.Controls.Add(this.cboDomain);
            this.Controls.Add(this.lblDomain);
            this.Controls.Add(this.cboOrganization);
            this.Controls.Add(this.lblOrganization);
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lnkAuthorize);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.tbEmail);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblEmail);
            this.Controls.Add(this.grpUrls);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TelnerioMTOptionsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Telnerio MT plugin settings";
            this.FormClosing += new FormClosingEventHandler(this.TelnerioMTOptionsForm_FormClosing);
            this.grpUrls.ResumeLayout(false);
            this.grpUrls.PerformLayout();
            this.grpMemories.ResumeLayout(false);
            this.grpGlossaries.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Holds one authorization attempt: the credentials used, success, any captured exception
        /// and the lists fetched so far. The inventory arrays start empty and are replaced by each
        /// successful organization fetch.
        /// </summary>
        private class AuthorizationResult
        {
            /// <summary>
            /// Credentials as typed at authorization time; the organization fetch reuses them and
            /// an OK close saves them.
            /// </summary>
            public String Email;
            public String Password;
            public Boolean AuthorizationSuccessful;
            public OrganizationClient[] AvailableOrganizations;
            public String[] AvailableDomains;
            public MemoryItem[] AvailableMemories;
            public GlossaryItem[] AvailableGlossaries;
            /// <summary>
            /// Set when authorizeCore catches an error; handleAuthorizationFinished checks it
            /// before AuthorizationSuccessful.
            /// </summary>
            public Exception Exception;
        }
    }
}
