/*
 * Implements the settings dialog of the document uploader: it keeps CRM connection profiles under
 * the current user's registry key, connects to a CRM discovery service or an online environment to
 * list organizations, and stores the entities the user picks. It reads and writes many fields and
 * controls of the owning Form1 directly, including the organizations table, the profile,
 * organization and entity combos, the connection objects and the processing controls. The main
 * form's bPerformProfileChange flag is cleared around changes the code makes itself, so the
 * profile handlers skip them. The usual path is the constructor, then
 * cmbProfile_SelectedIndexChanged, then btnRetrieveOrganizations_Click, which calls SaveSettings
 * and then ConnectToCRM; the Close button also calls SaveSettings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Windows.Forms;

using System.Web;
using Microsoft.Win32;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;

using System.Xml.Serialization;
using Microsoft.Xrm.Tooling.Connector;
using Label = System.Windows.Forms.Label;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    /// <summary>
    /// Modal settings window. It has almost no state of its own; nearly everything it changes lives
    /// on the Form1 instance passed to the constructor.
    /// </summary>
    public class Form2 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Owning main form. The constructor sets it before it touches any of the form's state, and
        /// every handler below depends on it.
        /// </summary>
        Form1 _MainForm;

        /// <summary>
        /// Starts true, so picking an organization in this dialog's cmbOrg is not copied to the
        /// main form's combo until something sets this to false.
        /// </summary>
        public bool dontprocessorgchange = true;

        public CheckedListBox clbEntities;
        public Button btnOK;
        public Label lbEntities;
        public Label lbDiscoveryServer;
        public TextBox tbServerName;
        public Label lbProfile;
        public ComboBox cmbProfile;
        public TextBox tbUserName;
        public Label lbUserName;
        public TextBox tbPassword;
        public Label lbPassword;
        public TextBox tbDomain;
        public Label lbDomain;
        public SplitContainer splitContainer1;
        public GroupBox gbCredentials;
        public CheckBox cbSavePassword;
        public CheckBox cbUseDefaultCredentials;
        public GroupBox gbConnection;
        public CheckBox cbIFD;
        public ComboBox cmbProtocol;
        public Button btnRetrieveOrganizations;
        public Button btnCancel;
        public GroupBox gbOrganizations;
        public DataGridView grvOrganizations;
        GroupBox gbOrg;
        public Label lbOrg;
        public ComboBox cmbOrg;
        public Label lbMaxRecords;
        public NumericUpDown nudMaxRecords;
        public CheckBox cbOnline;


        /// <summary>
        /// Designer component container, released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Builds the organizations table and binds it to the grid, then reads the last used
        /// profile from the registry and fills both profile combos. This dialog's combo gets an
        /// extra first entry (newProfileName) that the main form's combo lacks, so an index here is
        /// always one higher than the matching index there. Example: with stored profiles A and B
        /// and a last profile of "b", this combo holds [new, A, B], num becomes 2, and
        /// lastProfileIndex becomes 1, which is B in the main combo [A, B].
        /// </summary>
        public Form2(Form1 form)
        {
            InitializeComponent();
            // Puts the keyboard focus on the profile combo when the dialog opens.
            this.ActiveControl = cmbProfile;

            // Stored before any other step, because the table, the registry values and the flag
            // below all live on the main form.
            _MainForm = form;
            // ============================================
            // Fill in Organizations Grid Start
            // ============================================
            _MainForm.tbOrganizations = new DataTable("tbOrganizations");

            // Five string columns. These names must match the grid column lookups below and the
            // row fill in btnRetrieveOrganizations_Click.
            DataColumn column = new DataColumn("colFriendlyName", typeof(System.String));
            _MainForm.tbOrganizations.Columns.Add(column);

            DataColumn column2 = new DataColumn("colName", typeof(System.String));
            _MainForm.tbOrganizations.Columns.Add(column2);

            DataColumn column3 = new DataColumn("colWebApplicationURL", typeof(System.String));
            _MainForm.tbOrganizations.Columns.Add(column3);

            DataColumn column4 = new DataColumn("colCRMServiceURL", typeof(System.String));
            _MainForm.tbOrganizations.Columns.Add(column4);

            DataColumn column5 = new DataColumn("colOrganizationId", typeof(System.String));
            _MainForm.tbOrganizations.Columns.Add(column5);

            // The grid is bound through the DataSet's view manager, with the table name as
            // DataMember. The lookups by column name below rely on the columns the grid creates
            // from that table.
            _MainForm.dsOrganizations = new DataSet("dsOrganizations");
            _MainForm.dsOrganizations.Tables.Add(_MainForm.tbOrganizations);
            grvOrganizations.DataSource = _MainForm.dsOrganizations.DefaultViewManager;
            grvOrganizations.DataMember = _MainForm.tbOrganizations.TableName;

            // The grid sits inside gbOrg, which the designer hides, so these headers, widths and
            // visibility flags only show if that group is made visible.
            grvOrganizations.Columns["colFriendlyName"].HeaderText = "Friendly Name";
            grvOrganizations.Columns["colName"].HeaderText = "Name";
            grvOrganizations.Columns["colWebApplicationURL"].HeaderText = "Web Application URL";
            grvOrganizations.Columns["colCRMServiceURL"].HeaderText = "Organization Service URL";
            grvOrganizations.Columns["colOrganizationId"].HeaderText = "Organization Id";

            grvOrganizations.Columns["colFriendlyName"].Width = 150;
            grvOrganizations.Columns["colName"].Width = 150;
            grvOrganizations.Columns["colWebApplicationURL"].Width = 250;
            grvOrganizations.Columns["colCRMServiceURL"].Width = 450;
            grvOrganizations.Columns["colOrganizationId"].Width = 250;

            grvOrganizations.Columns["colFriendlyName"].Visible = true;
            grvOrganizations.Columns["colName"].Visible = true;
            grvOrganizations.Columns["colWebApplicationURL"].Visible = true;
            grvOrganizations.Columns["colCRMServiceURL"].Visible = true;
            grvOrganizations.Columns["colOrganizationId"].Visible = true;

            // Sorted by friendly name; ClearCRMConnection sorts again after it empties the table.
            grvOrganizations.Sort(grvOrganizations.Columns["colFriendlyName"], ListSortDirection.Ascending);
            // ============================================
            // Fill in Organizations Grid End
            // ============================================
            cmbProtocol.SelectedIndex = 0;

            // ==========
            cbUseDefaultCredentials_CheckedChanged(this, null);
            // The Close button stays disabled until a connection succeeds.
            btnOK.Enabled = false;

            // ============================================
            // Create/Open Registry Key for Profiles Start
            // ============================================
            _MainForm.regkey_root = Registry.CurrentUser.CreateSubKey(_MainForm.RegistryPathInCurrentUser);
            // CreateSubKey opens the key or creates it, so a first run ends up with an empty root
            // key.
            if (_MainForm.regkey_root != null)
            {
                // Defaults to an empty string when the value is absent, which matches no profile
                // name.
                _MainForm.lastProfile = (string)_MainForm.regkey_root.GetValue("LastProfile", "");
                _MainForm.lastOrg = (string)_MainForm.regkey_root.GetValue("LastOrg", "");
                // Lower-cased here and again when a profile loads, so entity names are compared in
                // one casing.
                _MainForm.lastEntity = ((string)_MainForm.regkey_root.GetValue("LastEntity", "")).ToLower();
                // A LastOrg or LastEntity found at the root key is deleted there and written into
                // every profile key in the loop below, so from then on these values are kept per
                // profile.
                if (_MainForm.lastOrg != "")
                {
                    _MainForm.regkey_root.DeleteValue("LastOrg");
                }
                if (_MainForm.lastEntity != "")
                {
                    _MainForm.regkey_root.DeleteValue("LastEntity");
                }
            }
            // ============================================
            // Create/Open Registry Key for Profiles End
            // ============================================

            _MainForm.bPerformProfileChange = false;
            // Both combos are rebuilt from the registry. Only this dialog's combo gets the
            // newProfileName entry first.
            cmbProfile.Items.Clear();
            _MainForm.cmbProfile.Items.Clear();
            _MainForm.currentProfileName = _MainForm.newProfileName;
            cmbProfile.Items.Add(_MainForm.currentProfileName);
            // Stays -1 when no stored profile matches lastProfile.
            int num = -1;

            // Opened read-only. It returns null when no profile has been saved yet, and then only
            // the newProfileName entry is listed.
            RegistryKey regkey_profiles = Registry.CurrentUser.OpenSubKey(_MainForm.RegistryPathForProfiles);
            if (regkey_profiles != null)
            {
                foreach (string s in regkey_profiles.GetSubKeyNames())
                {
                    // Case-insensitive match. num is read before the Add, so it equals the index
                    // the matching entry gets in this dialog's combo.
                    if (String.Compare(_MainForm.lastProfile, s, true) == 0)
                    {
                        num = cmbProfile.Items.Count;
                    }
                    cmbProfile.Items.Add(s);
                    _MainForm.cmbProfile.Items.Add(s);
                    if (_MainForm.lastOrg != "" || _MainForm.lastEntity != "")
                    {
                        // Opened again with CreateSubKey because the key above was opened
                        // read-only and cannot take SetValue.
                        RegistryKey regkey_profile = Registry.CurrentUser.CreateSubKey(_MainForm.RegistryPathForProfiles + "\\" + s);
                        if (regkey_profile != null)
                        {
                            if (_MainForm.lastOrg !="")
                            {
                                regkey_profile.SetValue("LastOrg", _MainForm.lastOrg);
                            }
                            if (_MainForm.lastEntity != "")
                            {
                                regkey_profile.SetValue("LastEntity", _MainForm.lastEntity);
                            }
                        }
                    }
                }
            }

            // Cleared once they have been copied into the profiles, so SaveSettings does not write
            // them back unless a profile load sets them again.
            _MainForm.lastOrg = "";
            _MainForm.lastEntity = "";

            // Moves from this combo's index to the main combo's index by removing the
            // newProfileName entry. With no match this gives -2.
            _MainForm.lastProfileIndex = num - 1;
            // Selects the newProfileName entry. Because the flag is still false,
            // cmbProfile_SelectedIndexChanged only mirrors the selection and loads nothing.
            cmbProfile.SelectedIndex = 0;
            // From here on, user changes to the profile and checkbox controls are handled
            // normally.
            _MainForm.bPerformProfileChange = true;

            //==========================
            ClearCRMConnection();
            //==========================
        }

        /// <summary>
        /// Saves the dialog's fields as a profile under a key named after the trimmed server name,
        /// renaming or adding the profile entry in both combos when that name changes. It then
        /// rebuilds the main form's entity combo from the checked entities, records the checked
        /// entity names in the registry, and resets the main form's processing controls when no
        /// entity ends up selected. It reads lastOrg and lastEntity from the main form at the time
        /// of the call.
        /// </summary>
        public void SaveSettings()
        {
            // Delete the old Profile Key
            if (_MainForm.currentProfileName != "" && _MainForm.currentProfileName != _MainForm.newProfileName)
            {
                // DeleteSubKey throws when the key does not exist; that case is ignored. The key
                // is created again below, possibly under a new name, which is how a rename takes
                // effect.
                try
                {
                    Registry.CurrentUser.DeleteSubKey(_MainForm.RegistryPathForProfiles + "\\" + _MainForm.currentProfileName);
                }
                catch
                {
                }
            }

            //==========
            if (_MainForm.currentProfileName != tbServerName.Text.Trim())
            { // Profile name modified - Delete old profile and create new one
                // A saved profile is renamed by replacing the selected entry in both combos in
                // place, so the indexes in the two combos still line up. Otherwise the name is
                // appended to both combos.
                if (_MainForm.currentProfileName != "" && _MainForm.currentProfileName != _MainForm.newProfileName)
                {   // Rename profile
                    _MainForm.currentProfileName = tbServerName.Text.Trim();

                    // Cleared so the profile-change handlers that check this flag do not reload a
                    // profile for the item replaced below.
                    _MainForm.bPerformProfileChange = false;
                    // Uses each combo's own SelectedIndex, relying on
                    // cmbProfile_SelectedIndexChanged having kept the two selections on the same
                    // profile.
                    _MainForm.cmbProfile.Items[_MainForm.cmbProfile.SelectedIndex] = _MainForm.currentProfileName;
                    cmbProfile.Items[cmbProfile.SelectedIndex] = _MainForm.currentProfileName;
                    _MainForm.bPerformProfileChange = true;
                }
                else { // Add new profile
                    _MainForm.currentProfileName = tbServerName.Text.Trim();

                    _MainForm.bPerformProfileChange = false;
                    // Items.Add returns the index of the new entry, which is selected straight
                    // away.
                    _MainForm.cmbProfile.SelectedIndex = _MainForm.cmbProfile.Items.Add(_MainForm.currentProfileName);
                    cmbProfile.SelectedIndex = cmbProfile.Items.Add(_MainForm.currentProfileName);
                    _MainForm.bPerformProfileChange = true;
                }
            }
            //=========

            // Create/Open Profile Key
            RegistryKey regkey_profile = Registry.CurrentUser.CreateSubKey(_MainForm.RegistryPathForProfiles + "\\" + _MainForm.currentProfileName);
            // ===== Write configuration info

            // Write data
            regkey_profile.SetValue("UseSecureConnection", cmbProtocol.SelectedIndex);
            // Also serves as the profile's key name, so an empty server name would write into the
            // profiles key itself; btnRetrieveOrganizations_Click only calls this method when the
            // name is not empty.
            regkey_profile.SetValue("ServerName", tbServerName.Text.Trim());
            // The control is limited to 50–5000 in steps of 50, so the stored value stays in that
            // range.
            regkey_profile.SetValue("MaxRecords", Convert.ToInt32(nudMaxRecords.Value));
            // Whatever the main form currently holds: either the values loaded with this profile,
            // or empty strings after the constructor cleared them.
            regkey_profile.SetValue("LastOrg", _MainForm.lastOrg);
            regkey_profile.SetValue("LastEntity", _MainForm.lastEntity);
            // Flags are written as integers 1 or 0; cmbProfile_SelectedIndexChanged casts them
            // back to int when it reads them.
            regkey_profile.SetValue("IFD", (cbIFD.Checked ? 1 : 0));
            regkey_profile.SetValue("CRMOnline", (cbOnline.Checked ? 1 : 0));
            regkey_profile.SetValue("UseDefaultCredentials", (cbUseDefaultCredentials.Checked ? 1 : 0));
            regkey_profile.SetValue("UserName", tbUserName.Text.Trim());
            if (cbSavePassword.Checked)
            {
                // The saved password is encrypted for the current user (DPAPI) and kept as Base64.
                regkey_profile.SetValue("Password", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(tbPassword.Text.Trim()), null, DataProtectionScope.CurrentUser)));
            }
            else
            {
                // Writing an empty value means that unticking Save Password removes a stored
                // password on the next save.
                regkey_profile.SetValue("Password", "");
            }
            regkey_profile.SetValue("Domain", tbDomain.Text.Trim());
            regkey_profile.SetValue("SavePassword", (cbSavePassword.Checked ? 1 : 0));
            // Closed here, before the entity part, which works on a separate key.
            regkey_profile.Close();

            // The remembered entity is the second element of the string array stored in the
            // selected item; the first element is the displayed text.
            string lastentity = "";
            int newentityindex = -1;

            if (_MainForm.cmbEntity.SelectedIndex > -1)
            {
                // Taken before the combo is cleared or refilled below, so the same entity can be
                // selected again afterwards.
                lastentity = ((string[])((ComboBoxItem)_MainForm.cmbEntity.SelectedItem).Value)[1];
            }

            // With nothing checked, an empty entity combo is filled with every entry of
            // a_entities, and a filled one is left as it is. With any item checked, the combo is
            // cleared and rebuilt below from the checked items only.
            if (clbEntities.CheckedItems.Count == 0)
            {
                if (_MainForm.cmbEntity.Items.Count == 0)
                {
                    foreach (string[] s in _MainForm.a_entities)
                    {
                        if (s[1] == lastentity)
                        {
                            // Read before the Add, so it is the index the matching entry is about
                            // to get.
                            newentityindex = _MainForm.cmbEntity.Items.Count;
                        }

                        _MainForm.cmbEntity.Items.Add(new ComboBoxItem(s[0], s));
                    }
                }
            }
            else
            {
                _MainForm.cmbEntity.Items.Clear();
            }

            // Each checked entity's name is kept as a value under the entities key and each
            // unchecked one is removed, so the key always reflects the current ticks.
            if (clbEntities.Items.Count > 0)
            {
                RegistryKey regkey_entities = Registry.CurrentUser.CreateSubKey(_MainForm.RegistryPathForEntities);
                if (regkey_entities != null)
                {
                    for (int i = 0; i < clbEntities.Items.Count; i++)
                    {
                        ComboBoxItem cbitem = ((ComboBoxItem)clbEntities.Items[i]);
                        string s = ((string[])cbitem.Value)[1];
                        // GetItemChecked is asked by index, because the list holds the items in
                        // the same order as the loop goes through them.
                        if (clbEntities.GetItemChecked(i))
                        {
                            String s2 = ((String)regkey_entities.GetValue(s, "")); // Get the current value
                            regkey_entities.SetValue(s, s2); // Update the value - in this way any existing value is preserved
                            if (((string[])cbitem.Value)[1] == lastentity)
                            {
                                newentityindex = _MainForm.cmbEntity.Items.Count;
                            }

                            _MainForm.cmbEntity.Items.Add(new ComboBoxItem(cbitem.Text, cbitem.Value));
                        }
                        else
                        {
                            // The false argument makes the call ignore a value that does not
                            // exist.
                            regkey_entities.DeleteValue(s, false);
                        }

                    }
                    regkey_entities.Close();
                }
            }

            // -1 leaves nothing selected. This happens when the remembered entity is not in the
            // rebuilt list, or when nothing is checked and the combo was already filled, because
            // then no index is computed.
            _MainForm.cmbEntity.SelectedIndex = newentityindex;

            // With no entity selected, the main form's processing controls, parent lookups and
            // entity metadata are reset, the same reset btnRetrieveOrganizations_Click does before
            // it connects.
            if (newentityindex == -1)
            {
                _MainForm.btnProcess.Enabled = false;
                _MainForm.rbCreateNewForAll.Enabled = false;
                _MainForm.rbCreateNewPerFile.Enabled = false;
                _MainForm.rbLinkAllToExisting.Enabled = false;
                _MainForm.rbLinkAllToNewRevision.Enabled = false;
                _MainForm.rbLinkAllToNewRevision.Visible = false;
                _MainForm.cmbExistingRecord.Enabled = false;
                _MainForm.gbParents.Visible = false;
                _MainForm.cmbParent1.Enabled = false;
                _MainForm.cmbParent2.Enabled = false;
                _MainForm.cmbParent3.Enabled = false;
                _MainForm.cmbParent4.Enabled = false;
                _MainForm.selectedAction = 0;
                _MainForm.oldAction = 0;
                _MainForm.entities_meta = null;
                _MainForm.a_parentlookups.Clear();
                _MainForm.a_parentsettings.Clear();
                _MainForm.a_parentrecords.Clear();
                _MainForm.a_parentparents.Clear();
                _MainForm.entityname = "";
                _MainForm.cmbEntity_index_old = -1;
                _MainForm.entity_displayname = "";
                _MainForm.entity_primarynameattr = "";
                _MainForm.cmbParent1.Items.Clear();
                _MainForm.cmbParent2.Items.Clear();
                _MainForm.cmbParent3.Items.Clear();
                _MainForm.cmbParent4.Items.Clear();

                // Shown in the main form's status label in its request colour and written to the
                // log, followed by an empty log line.
                string msg = "Please select a required entity";
                _MainForm.lbProcessedFile.Text = msg;
                _MainForm.lbProcessedFile.ForeColor = _MainForm.request_color;
                _MainForm.logWrite(msg);
                _MainForm.logWrite("");
            }
        }

        /// <summary>
        /// btnOK is the dialog's AcceptButton and CancelButton and returns DialogResult.OK, so
        /// Enter, Escape and a click all close the dialog through this handler and save the
        /// settings.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            SaveSettings();
        }

        /// <summary>
        /// Enables or disables the explicit credential fields. Ticking Use Default Credentials also
        /// empties them and unticks Save Password. The code here also calls it directly with null
        /// arguments to apply the current state again after changing the checkbox.
        /// </summary>
        private void cbUseDefaultCredentials_CheckedChanged(object sender, EventArgs e)
        {
            // Skipped while profile loading is switched off, so the constructor's direct call
            // leaves the fields alone if the flag is false at that point.
            if (_MainForm.bPerformProfileChange == false) return;

            if (cbUseDefaultCredentials.Checked)
            {
                tbUserName.Enabled = false;
                tbPassword.Enabled = false;
                tbDomain.Enabled = false;
                cbSavePassword.Enabled = false;

                tbUserName.Text = "";
                tbPassword.Text = "";
                tbDomain.Text = "";
                cbSavePassword.Checked = false;
            }
            else
            {
                tbUserName.Enabled = true;
                tbPassword.Enabled = true;
                tbDomain.Enabled = true;
                cbSavePassword.Enabled = true;
            }
        }

        /// <summary>
        /// Drops every trace of the current CRM connection on the main form. It disposes the
        /// discovery proxy and the service client, empties the organizations table and puts the
        /// connection fields back to the dialog's defaults (default credentials, http, 250
        /// records). It does not touch lastOrg, lastEntity or the combos.
        /// </summary>
        public void ClearCRMConnection()
        {
            _MainForm.isConnectedToCRM = false;

            // ==========
            _MainForm.tbOrganizations.Rows.Clear();

            // Applies the grid sort again after the rows are removed.
            grvOrganizations.Sort(grvOrganizations.Columns["colFriendlyName"], ListSortDirection.Ascending);

            _MainForm.DiscoveryServiceUrl = "";
            // DiscoveryService points to the same object as DiscoveryServiceProxy (ConnectToCRM
            // assigns it that way), so it is only dropped here; the proxy itself is disposed next.
            if (_MainForm.DiscoveryService != null)
            {
                _MainForm.DiscoveryService = null;
            }

            if (_MainForm.DiscoveryServiceProxy != null)
            {
                // Disposed before the reference is cleared so the proxy's channel is released.
                _MainForm.DiscoveryServiceProxy.Dispose();
                _MainForm.DiscoveryServiceProxy = null;
            }

            _MainForm.service = null;
            if (_MainForm.serviceClient != null)
            {
                _MainForm.serviceClient.Dispose();
                _MainForm.serviceClient = null;
            }
            _MainForm.credentials = null;

            _MainForm.Domain = "";
            _MainForm.authMode = 0;
            _MainForm.OrganizationDetails = null;
            _MainForm.ServerName = "";
            _MainForm.UserName = "";
            _MainForm.Password = "";
            _MainForm.UseDefaultCredentials = true;
            _MainForm.UseSecureConnection = false;
            _MainForm.isCrmOnline = false;
            _MainForm.crmOnlineRegion = "";
            _MainForm.isClientSecret = false;
            _MainForm.MaxRecords = 250;
            _MainForm.SavePassword = false;
            _MainForm.cmbOrg_index_old = -1;
            _MainForm.cmbEntity_index_old = -1;
        }

        /// <summary>
        /// Keeps the main form's profile combo on the same profile as this one, then, unless
        /// profile changes are switched off, loads the chosen profile from the registry. It
        /// connects at once when default credentials or a stored password are available, and
        /// otherwise hands over to the main form's settings button handler. Choosing the
        /// newProfileName entry resets the fields to their defaults.
        /// </summary>
        public void cmbProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            // ========== Update cmbProfile on Settings Form to match with cmbProfile from main form ==========
            bool tmp_bPerformProfileChange = _MainForm.bPerformProfileChange;
            // Cleared while the main combo is moved, so profile-change handling that checks the
            // flag ignores that move; the saved value is put back right after.
            _MainForm.bPerformProfileChange = false;

            // Index 0 is the newProfileName entry, which has no match in the main combo. Example:
            // index 2 here selects index 1 there.
            if (cmbProfile.SelectedIndex > 0)
            {
                _MainForm.cmbProfile.SelectedIndex = cmbProfile.SelectedIndex - 1;
            }

            _MainForm.bPerformProfileChange = tmp_bPerformProfileChange;
            //===============================================

            if (_MainForm.bPerformProfileChange == false) return;

            //==========================
            ClearCRMConnection();
            // Close stays disabled until a new connection succeeds.
            btnOK.Enabled = false;

            _MainForm.tbOrganizations.Rows.Clear();

            //==========================

            if (cmbProfile.SelectedIndex > 0)
            {
                // Disabled and repainted with DoEvents before the registry read and a possibly
                // slow connect.
                btnRetrieveOrganizations.Enabled = false;
                Application.DoEvents();

                // Create/Open Profile Key
                _MainForm.currentProfileName = (string)cmbProfile.Items[cmbProfile.SelectedIndex];
                // Opened read-only; a missing key gives null, and then only the Connect button is
                // enabled again.
                RegistryKey regkey_profile = Registry.CurrentUser.OpenSubKey(_MainForm.RegistryPathForProfiles + "\\" + _MainForm.currentProfileName);
                // ===== Read configuration info
                if (regkey_profile != null)
                {
                    // The casts assume the integer values that SaveSettings writes.
                    cmbProtocol.SelectedIndex = (int)regkey_profile.GetValue("UseSecureConnection", 0);
                    tbServerName.Text = (string)regkey_profile.GetValue("ServerName", "");
                    // Defaults to 250. A stored number outside the control's 50–5000 range would
                    // make the Value setter throw.
                    nudMaxRecords.Value = Convert.ToDecimal((int)regkey_profile.GetValue("MaxRecords", 250));
                    _MainForm.lastOrg = (string)regkey_profile.GetValue("LastOrg", "");
                    _MainForm.lastEntity = ((string)regkey_profile.GetValue("LastEntity", "")).ToLower();
                    // Fallback for profiles without an IFD value: https together with a dot after
                    // the first character of the server name counts as IFD. Example:
                    // "crm.example.local" gives IndexOf(".") = 3, so tmpIFD is 1; "crmserver"
                    // gives -1, so it stays 0.
                    int tmpIFD = 0;
                    if (cmbProtocol.SelectedIndex == 1) // https
                    {
                        
                        if (tbServerName.Text.IndexOf(".") > 0)
                        {
                            tmpIFD = 1;
                        }
                    }

                    // Setting Checked fires cbIFD_CheckedChanged because the flag is true here;
                    // the lines below then set the credential checkbox for this profile
                    // explicitly.
                    cbIFD.Checked = ((int)regkey_profile.GetValue("IFD", tmpIFD) == 1);
                    if (cbIFD.Checked)
                    {
                        cbUseDefaultCredentials.Checked = false;
                        cbUseDefaultCredentials.Enabled = false;
                    }
                    else {
                        // Profiles without this value use default credentials.
                        cbUseDefaultCredentials.Checked = ((int)regkey_profile.GetValue("UseDefaultCredentials", 1) == 1);
                        cbUseDefaultCredentials.Enabled = true;
                    }

                    // Loaded after the checkboxes, because ticking Use Default Credentials fires
                    // its handler, which empties the user name, password and domain fields.
                    tbUserName.Text = (string)regkey_profile.GetValue("UserName", "");
                    tbPassword.Text = (string)regkey_profile.GetValue("Password", "");
                    try
                    {
                        // Reverses the DPAPI encryption done in SaveSettings; it only works for
                        // the same Windows user.
                        tbPassword.Text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(tbPassword.Text), null, DataProtectionScope.CurrentUser));
                    }
                    catch
                    {
                        // An empty value, or a password saved before in plain text, is kept as it
                        // is; the next save encrypts it.
                    }
                    tbDomain.Text = (string)regkey_profile.GetValue("Domain", "");
                    cbSavePassword.Checked = ((int)regkey_profile.GetValue("SavePassword", 0) == 1);
                    regkey_profile.Close();

                    // Lets the loaded values paint before the connect, which can block the UI.
                    Application.DoEvents();
                    // A connection is attempted only when it can proceed without asking: default
                    // credentials, or a stored password. Otherwise the Connect button is enabled
                    // and the main form's settings handler is called.
                    if (cbUseDefaultCredentials.Checked || tbPassword.Text.Trim() != "")
                    {
                        btnRetrieveOrganizations_Click(this, null);
                    }
                    else
                    {
                        btnRetrieveOrganizations.Enabled = true;

                        _MainForm.btnSettings_Click(_MainForm.btnSettings, null);
                    }
                }
                else
                {
                    // The profile key is gone, so the fields keep their previous contents and the
                    // user can connect manually.
                    btnRetrieveOrganizations.Enabled = true;
                }
            }
            else
            {
                // Makes currentProfileName equal to newProfileName, which SaveSettings treats as a
                // new profile to add rather than rename.
                _MainForm.currentProfileName = (string)cmbProfile.Items[cmbProfile.SelectedIndex];
                cmbProtocol.SelectedIndex = 0;
                tbServerName.Text = "";
                nudMaxRecords.Value = 250;
                cbIFD.Checked = false;
                cbOnline.Checked = false;
                cbUseDefaultCredentials.Checked = true;
            }
            // Applies the enabled state of the credential fields for the values just loaded or
            // reset.
            cbUseDefaultCredentials_CheckedChanged(this, null);
        }

        /// <summary>
        /// IFD always uses an explicit user name and password, so it forces Use Default Credentials
        /// off and locks it. Unticking IFD ticks it again and unlocks it.
        /// </summary>
        private void cbIFD_CheckedChanged(object sender, EventArgs e)
        {
            if (_MainForm.bPerformProfileChange == false) return;

            if (cbIFD.Checked)
            {
                cbUseDefaultCredentials.Checked = false;
                cbUseDefaultCredentials.Enabled = false;
            }

            else
            {
                cbUseDefaultCredentials.Checked = true;
                cbUseDefaultCredentials.Enabled = true;
            }
            // Called directly because setting Checked to the value it already has raises no event,
            // and the fields must still match.
            cbUseDefaultCredentials_CheckedChanged(this, null);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Connect button. It clears the organizations, entities and main-form processing state,
        /// saves the profile, checks the required fields, copies them into the main form and calls
        /// ConnectToCRM. On success it fills the organizations table and enables Close and the
        /// organization controls. cmbProfile_SelectedIndexChanged also calls it directly when it
        /// loads a profile.
        /// </summary>
        private void btnRetrieveOrganizations_Click(object sender, EventArgs e)
        {
                btnOK.Enabled = false;
                btnCancel.Enabled = false;
                btnRetrieveOrganizations.Enabled = false;
                cmbOrg.Enabled = false;
                cmbOrg.Items.Clear();
                _MainForm.cmbOrg.Enabled = false;
                _MainForm.cmbOrg.Items.Clear();

                clbEntities.Enabled = false;
                clbEntities.Items.Clear();
                // Repaints the emptied lists before the slower steps below.
                Application.DoEvents();

                //==========================
                ClearCRMConnection();
                //==========================

                _MainForm.cmbEntity.Enabled = false;
                // Same reset as the one in SaveSettings, so nothing from a previous organization
                // survives the new connect.
                _MainForm.cmbEntity.Items.Clear();
                _MainForm.btnProcess.Enabled = false;
                _MainForm.rbCreateNewForAll.Enabled = false;
                _MainForm.rbCreateNewPerFile.Enabled = false;
                _MainForm.rbLinkAllToExisting.Enabled = false;
                _MainForm.rbLinkAllToNewRevision.Enabled = false;
                _MainForm.rbLinkAllToNewRevision.Visible = false;
                _MainForm.cmbExistingRecord.Enabled = false;
                _MainForm.gbParents.Visible = false;
                _MainForm.cmbParent1.Enabled = false;
                _MainForm.cmbParent2.Enabled = false;
                _MainForm.cmbParent3.Enabled = false;
                _MainForm.cmbParent4.Enabled = false;
                _MainForm.selectedAction = 0;
                _MainForm.oldAction = 0;
                _MainForm.entities_meta = null;
                _MainForm.a_parentlookups.Clear();
                _MainForm.a_parentsettings.Clear();
                _MainForm.a_parentrecords.Clear();
                _MainForm.a_parentparents.Clear();
                _MainForm.entityname = "";
                _MainForm.cmbEntity_index_old = -1;
                _MainForm.entity_displayname = "";
                _MainForm.entity_primarynameattr = "";
                _MainForm.cmbParent1.Items.Clear();
                _MainForm.cmbParent2.Items.Clear();
                _MainForm.cmbParent3.Items.Clear();
                _MainForm.cmbParent4.Items.Clear();

                Application.DoEvents();
                //==========

                // ==== Read data from form and save Start ====
                // Without a server name there is no profile name, so nothing is saved.
                if (tbServerName.Text.Trim() != "") SaveSettings();

                // Validation 1 Start
                bool isbreak = false;
                // SaveSettings has already run, so the profile is written, and possibly renamed,
                // even when a credentials check below stops the connect.
                if (tbServerName.Text.Trim() == "")
                {
                    // Each failed check shows a message, moves the focus to the field and stops
                    // any further checks.
                    MessageBox.Show("Please specify Server Name!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    tbServerName.Focus();
                    isbreak = true;
                }
                if (!isbreak)
                {
                    // User name and password are only required without default credentials. A
                    // missing domain is handled inside ConnectToCRM.
                    if (!cbUseDefaultCredentials.Checked)
                    {
                        if (tbUserName.Text.Trim() == "")
                        {
                            MessageBox.Show("Please specify User Name!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            tbUserName.Focus();
                            isbreak = true;
                        }
                        if (!isbreak)
                        {
                            if (tbPassword.Text.Trim() == "")
                            {
                                MessageBox.Show("Please specify Password!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                tbPassword.Focus();
                                isbreak = true;
                            }
                        }
                    }
                }

                // Validation 1 End
                if (!isbreak)
                {
                    _MainForm.UseSecureConnection = (cmbProtocol.SelectedIndex == 1);
                    _MainForm.ServerName = tbServerName.Text.Trim();
                    _MainForm.MaxRecords = Convert.ToInt32(nudMaxRecords.Value);
                    _MainForm.IFD = cbIFD.Checked;
                    _MainForm.UseDefaultCredentials = cbUseDefaultCredentials.Checked;
                    _MainForm.UserName = tbUserName.Text.Trim();
                    // Trimmed the same way as when it is saved.
                    _MainForm.Password = tbPassword.Text.Trim();
                    _MainForm.Domain = tbDomain.Text.Trim();
                    _MainForm.SavePassword = cbSavePassword.Checked;

                    // Reset so that ConnectToCRM works out the mode from IFD and the credential
                    // choice alone.
                    _MainForm.authMode = 0;
                    // ConnectToCRM can return false after showing its own domain message, in which
                    // case the general failure message below is shown as well.
                    _MainForm.isConnectedToCRM = ConnectToCRM();
                    //===========

                    if (_MainForm.isConnectedToCRM)
                    {
                        // Fill CRM Organizations Start
                        for (int i = 0; i < _MainForm.OrganizationDetails.Length; i++)
                        {
                            // One grid row per organization detail; the web application and
                            // organization service URLs come from the detail's Endpoints by
                            // endpoint type.
                            DataRow newrow = _MainForm.tbOrganizations.NewRow();
                            newrow["colFriendlyName"] = _MainForm.OrganizationDetails[i].FriendlyName;
                            newrow["colName"] = _MainForm.OrganizationDetails[i].UniqueName;
                            newrow["colWebApplicationURL"] = _MainForm.OrganizationDetails[i].Endpoints[EndpointType.WebApplication];
                            newrow["colCRMServiceURL"] = _MainForm.OrganizationDetails[i].Endpoints[EndpointType.OrganizationService];
                            newrow["colOrganizationId"] = _MainForm.OrganizationDetails[i].OrganizationId;
                            _MainForm.tbOrganizations.Rows.Add(newrow);
                        }
                        // Fill CRM Organizations End

                        btnOK.Enabled = true;
                        // The entity list and both organization combos are only usable after a
                        // successful connect.
                        clbEntities.Enabled = true;
                        cmbOrg.Enabled = true;
                        _MainForm.cmbOrg.Enabled = true;
                    }
                    else
                    {
                        // Shown for any false result from ConnectToCRM.
                        MessageBox.Show("No connection could be made.  Please check the username and password before trying again.");
                    }
                }

            // Turned back on whatever the outcome, including failed checks.
            btnRetrieveOrganizations.Enabled = true;
        }

        /// <summary>
        /// Connects to CRM with the values copied onto the main form and fills both organization
        /// combos. It sets the online flag from the server name, picks the authentication mode,
        /// derives a domain from the user name when none is given, and builds the discovery URL and
        /// credentials. It then either sends a RetrieveOrganizationsRequest or, for the
        /// client-secret case, calls the main form's ConnectToCrmService and uses the single
        /// organization of its service client. The result is true when that call finished without
        /// an exception, even when no organizations came back, which is only logged as an error.
        /// </summary>
        public bool ConnectToCRM()
        {
            bool res = false;
            try
            {
                // The main form's controls are locked for the duration; the finally block unlocks
                // all of them except btnProcess.
                _MainForm.cmbProfile.Enabled = false;
                _MainForm.btnProcess.Enabled = false;
                _MainForm.btnAdd.Enabled = false;
                _MainForm.btnRemove.Enabled = false;
                _MainForm.btnOCR.Enabled = false;
                _MainForm.btnHelp.Enabled = false;
                _MainForm.btnSettings.Enabled = false;
                _MainForm.btnLog.Enabled = false;
                _MainForm.btnQuit.Enabled = false;
                //====================
                // gui begin
                string msg = "Connecting to CRM Discovery Server";
                // The status label gets the text before " Discovery Server" plus " ...", that is
                // "Connecting to CRM ...", while the log gets the full message.
                _MainForm.lbProcessedFile.Text = msg.Substring(0, msg.IndexOf(" Discovery Server")) + " ...";
                _MainForm.lbProcessedFile.ForeColor = _MainForm.request_color;
                _MainForm.logWrite(msg, false);
                //
                //
                _MainForm.ServerName = _MainForm.ServerName.ToLower();
                //
                //
                int domainpos = _MainForm.ServerName.IndexOf(".dynamics.com");
                // A server name containing ".dynamics.com" after its first character counts as
                // online. TLS 1.2 is then set for the whole process through ServicePointManager.
                if (domainpos > 0)
                {
                    _MainForm.isCrmOnline = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // required for ssl certificate validation
                if (_MainForm.UseSecureConnection == true)
                {
                    // Combined into the process-wide callback; MyCertificateValidation accepts a
                    // certificate only when there are no SSL policy errors.
                    ServicePointManager.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback + MyCertificateValidation;
                }
                //


                if (_MainForm.IFD)
                {
                    // Modes: 2 for IFD, 1 for explicit credentials, 0 for the current Windows
                    // user. IFD wins over the credentials choice.
                    _MainForm.authMode = 2; // IFD
                }
                if (_MainForm.authMode != 2)
                {
                    if (!_MainForm.UseDefaultCredentials)
                    {
                        _MainForm.authMode = 1; // Federation
                    }
                    else
                    {
                        _MainForm.authMode = 0; // AD
                    }
                }
                //
                //
                int pos = -1;
                if (_MainForm.authMode > 0 && _MainForm.Domain == "")
                {
                    pos = _MainForm.UserName.IndexOf("@");
                    if (pos > 0)
                    {
                        if (_MainForm.UserName.Length > pos)
                        {
                            _MainForm.Domain = _MainForm.UserName.Substring(pos + 1);
                        }
                    }
                    else if (pos < 0)
                    {
                        pos = _MainForm.UserName.IndexOf("\\");
                        if (pos > 0)
                        {
                            if (_MainForm.UserName.Length > pos)
                            {
                                _MainForm.Domain = _MainForm.UserName.Substring(0, pos);
                            }
                        }
                        else
                        {
                            // With no separator, an online server is treated as the client-secret
                            // case; on premises the user must enter a domain.
                            if (_MainForm.isCrmOnline == true)
                            {
                                // now it can be client secret for crm online
                                _MainForm.isClientSecret = true;
                            }
                            else
                            {
                                MessageBox.Show("Please specify \"Domain\"!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                tbDomain.Focus();

                                // Returning inside the try still runs the finally block, so the
                                // main form's controls are unlocked.
                                return false;
                            }
                        }

                    }

                }
                else if (_MainForm.authMode > 0)
                {
                    // With the Domain field filled, a user name that already holds its domain
                    // ("user@domain" or "domain\user") is used as it is.
                    pos = _MainForm.UserName.IndexOf("@");
                    if (pos < 0) pos = _MainForm.UserName.IndexOf("\\");
                }
                string s = "";
                // The client-secret path skips the URL and credential building and connects
                // through the main form further down.
                if (_MainForm.isClientSecret == false)
                {
                    // make sure that region is shown correctly
                    if (_MainForm.isCrmOnline == true)
                    {
                        // Takes the region from the part before ".dynamics.com". Example:
                        // "myorg.crm4.dynamics.com" gives "myorg.crm4", then "crm4". With no dot
                        // before it (as in "crm.dynamics.com") the region stays unset.
                        s = _MainForm.ServerName.Substring(0, domainpos);
                        domainpos = s.LastIndexOf(".");
                        if (domainpos > 0)
                        {
                            s = s.Substring(domainpos + 1);
                        }
                        else
                        {
                            s = "";
                        }
                    }
                    if (s != "")
                    {
                        _MainForm.crmOnlineRegion = s;
                    }

                    // END


                    StringBuilder sb = new StringBuilder();
                    if (!_MainForm.UseSecureConnection)
                    {
                        sb.Append("http://");
                    }
                    else {
                        sb.Append("https://");
                    }
                    //
                    if (_MainForm.isCrmOnline)
                    {
                        // Online servers are reached through the discovery host. Example:
                        // "myorg.crm4.dynamics.com" becomes "disco.crm4.dynamics.com"; a name
                        // without ".crm" just gets "disco." in front. This changes the main form's
                        // ServerName, not the text box.
                        if (!_MainForm.ServerName.StartsWith("disco."))
                        {
                            int temp = _MainForm.ServerName.IndexOf(".crm");
                            if (temp > 0)
                            {
                                _MainForm.ServerName = "disco" + _MainForm.ServerName.Substring(temp);
                            }
                            else
                            {
                                _MainForm.ServerName = "disco." + _MainForm.ServerName;
                            }
                        }

                    }

                    sb.Append(_MainForm.ServerName);
                    sb.Append("/XRMServices/2011/Discovery.svc");
                    _MainForm.DiscoveryServiceUrl = sb.ToString();
                    _MainForm.logWrite(" " + _MainForm.DiscoveryServiceUrl + " ... ", false);
                    _MainForm.credentials = new ClientCredentials();
                    switch (_MainForm.authMode)
                    {
                        case 0:
                        default://AD
                            {

                                // Mode 0, and any unexpected value, uses the network credentials
                                // of the signed-in Windows user.
                                _MainForm.credentials.Windows.ClientCredential =
                                    System.Net.CredentialCache.DefaultNetworkCredentials;
                                break;
                            }
                        case 1://Federation
                            {
                                if (pos > 0)
                                {
                                    _MainForm.credentials.Windows.ClientCredential =
                                        new System.Net.NetworkCredential(_MainForm.UserName, _MainForm.Password);
                                }
                                else
                                {
                                    // The main form's UserName keeps the appended domain; the text
                                    // box in this dialog does not.
                                    _MainForm.UserName = _MainForm.UserName + "@" + _MainForm.Domain;
                                    _MainForm.credentials.Windows.ClientCredential =
                                        new System.Net.NetworkCredential(_MainForm.UserName, _MainForm.Password);
                                }
                                break;
                            }
                        case 2://IFD
                            {
                                // IFD sends user name and password credentials instead of Windows
                                // credentials, with the same rule for appending the domain.
                                if (pos > 0)
                                {
                                    _MainForm.credentials.UserName.UserName = _MainForm.UserName;
                                }
                                else
                                {
                                    _MainForm.UserName = _MainForm.UserName + "@" + _MainForm.Domain;
                                    _MainForm.credentials.UserName.UserName = _MainForm.UserName;
                                }
                                _MainForm.credentials.UserName.Password = _MainForm.Password;
                                break;
                            }
                    }
                }

                // ==========
                string Error = "";
                try
                {
                    if (_MainForm.isClientSecret == false)
                    {
                        // This would reveal *all* Online Orgs for the signed in user
                        if (_MainForm.authMode != 2)
                        {
                            // Without IFD the proxy is built from the URL and credentials. With
                            // IFD a service configuration is created first, which reads the
                            // service's metadata from that URL.
                            _MainForm.DiscoveryServiceProxy = new DiscoveryServiceProxy(
                                new Uri(_MainForm.DiscoveryServiceUrl), null, _MainForm.credentials, null);
                        }
                        else
                        {
                            var serviceConfiguration = ServiceConfigurationFactory.CreateConfiguration<IDiscoveryService>(
                                new Uri(_MainForm.DiscoveryServiceUrl));
                            _MainForm.DiscoveryServiceProxy =
                                new DiscoveryServiceProxy(serviceConfiguration, _MainForm.credentials);
                        }

                        // The details are copied into an array, because the proxy is disposed in
                        // the finally block below whether or not the request succeeded.
                        _MainForm.DiscoveryService = _MainForm.DiscoveryServiceProxy;
                        RetrieveOrganizationsRequest orgRequest = new RetrieveOrganizationsRequest();
                        RetrieveOrganizationsResponse orgResponse = (RetrieveOrganizationsResponse)_MainForm.DiscoveryService.Execute(orgRequest);
                        _MainForm.OrganizationDetails = orgResponse.Details.ToArray();
                    }
                    else
                    {
                        // Uses the server name as entered, since the "disco" rewrite above is
                        // skipped in this case.
                        _MainForm.crmUrl = (!_MainForm.UseSecureConnection ? "http://" : "https://")
                                + _MainForm.ServerName; // get the environment URL
                        _MainForm.ConnectToCrmService(1); // AUTH_TYPE example - "AuthType=AD;"; "AuthType=IFD;"; "AuthType=OAuth;";
                        // The service client gives one organization, wrapped in an array so the
                        // code below handles both paths the same way.
                        _MainForm.OrganizationDetails = new OrganizationDetail[] { _MainForm.serviceClient.OrganizationDetail };
                    }

                    //
                    res = true;

                    //====================
                    // gui begin
                    msg = "Connected!";
                    _MainForm.logWrite(msg);
                    //====================
                    // gui end
                }
                catch (Exception ex)
                {
                    // Any failure of the connect is turned into a message, and the reporting below
                    // handles it like a missing organization.
                    Error = ex.Message;
                }
                finally
                {
                    if (_MainForm.DiscoveryServiceProxy != null)
                    {
                        _MainForm.DiscoveryServiceProxy.Dispose();
                        _MainForm.DiscoveryServiceProxy = null;
                    }
                }
                //==========

                if (Error == "")
                {
                    // A null or empty detail list is reported as an error.
                    bool orgfound = false;
                    if (_MainForm.OrganizationDetails != null)
                    {
                        if (_MainForm.OrganizationDetails.Length > 0)
                        {
                            _MainForm.logWrite("Found " + _MainForm.OrganizationDetails.Length.ToString() + " organization(s)");
                            orgfound = true;
                        }
                    }
                    if (!orgfound)
                        Error = "No CRM Organizations found!";
                }

                int tmp_orgindex = -1;

                if (Error == "")
                {
                    // Fill Organization List START
                    for (int i = 0; i < _MainForm.OrganizationDetails.Length; i++)
                    {
                        // Case-insensitive match on the unique name; if several match, the last
                        // one wins. Both combos are filled in the order of OrganizationDetails, so
                        // their indexes match the array.
                        if (String.Compare(_MainForm.lastOrg, _MainForm.OrganizationDetails[i].UniqueName, true) == 0)
                        {
                            tmp_orgindex = i;
                        }

                        _MainForm.cmbOrg.Items.Add(_MainForm.OrganizationDetails[i].FriendlyName);
                        cmbOrg.Items.Add(_MainForm.OrganizationDetails[i].FriendlyName);
                    }
                    // Fill Organization List END
                }

                _MainForm.logWrite("");
                if (Error != "")
                {
                    // gui begin
                    _MainForm.logWrite("Failed!");
                    _MainForm.logWrite("ERROR: " + Error);
                    _MainForm.logWrite("");
                    // The status label shows the error in the main form's error colour.
                    _MainForm.lbProcessedFile.Text = "ERROR!";
                    _MainForm.lbProcessedFile.ForeColor = _MainForm.error_color;
                    //====================
                }
                else
                {
                    if (_MainForm.cmbOrg.Items.Count == 1)
                    {
                        tmp_orgindex = 0;
                    }
                    // Without a match, the first organization is selected. Only the main form's
                    // combo gets a selection; this dialog's cmbOrg stays unselected.
                    if (tmp_orgindex == -1) tmp_orgindex = 0;
                    _MainForm.cmbOrg.SelectedIndex = tmp_orgindex;
                }
            }
            finally
            {
                // Runs on every exit, including the early return for a missing domain.
                _MainForm.cmbProfile.Enabled = true;
                _MainForm.btnAdd.Enabled = true;
                _MainForm.btnRemove.Enabled = true;
                _MainForm.btnOCR.Enabled = true;
                _MainForm.btnHelp.Enabled = true;
                _MainForm.btnSettings.Enabled = true;
                _MainForm.btnLog.Enabled = true;
                _MainForm.btnQuit.Enabled = true;
                //====================
                // gui end
            }
            return res;
        }

        /// <summary>
        /// Mirrors this dialog's organization choice onto the main form's combo unless
        /// dontprocessorgchange is set. The indexes line up because ConnectToCRM fills both combos
        /// in the same order.
        /// </summary>
        private void cmbOrg_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!dontprocessorgchange)
            {
                _MainForm.cmbOrg.SelectedIndex = cmbOrg.SelectedIndex;
            }
        }

        /// <summary>
        /// Accepts the server certificate only when SslPolicyErrors reports no problem; the sender,
        /// certificate and chain are not inspected.
        /// </summary>
        public bool MyCertificateValidation(object sender,
          X509Certificate cert,
          X509Chain chain,
          SslPolicyErrors Errors)
        {
            return Errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Standard form disposal; it releases the designer components and then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.clbEntities = new System.Windows.Forms.CheckedListBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.lbEntities = new System.Windows.Forms.Label();
            this.lbDiscoveryServer = new System.Windows.Forms.Label();
            this.tbServerName = new System.Windows.Forms.TextBox();
            this.lbProfile = new System.Windows.Forms.Label();
            this.cmbProfile = new System.Windows.Forms.ComboBox();
            this.tbUserName = new System.Windows.Forms.TextBox();
            this.lbUserName = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.lbPassword = new System.Windows.Forms.Label();
            this.tbDomain = new System.Windows.Forms.TextBox();
            this.lbDomain = new System.Windows.Forms.Label();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lbMaxRecords = new System.Windows.Forms.Label();
            this.nudMaxRecords = new System.Windows.Forms.NumericUpDown();
            this.gbOrg = new System.Windows.Forms.GroupBox();
            this.grvOrganizations = new System.Windows.Forms.DataGridView();
            this.lbOrg = new System.Windows.Forms.Label();
            this.gbOrganizations = new System.Windows.Forms.GroupBox();
            this.gbCredentials = new System.Windows.Forms.GroupBox();
            this.cbOnline = new System.Windows.Forms.CheckBox();
            this.cbSavePassword = new System.Windows.Forms.CheckBox();
            this.cbUseDefaultCredentials = new System.Windows.Forms.CheckBox();
            this.cmbOrg = new System.Windows.Forms.ComboBox();
            this.gbConnection = new System.Windows.Forms.GroupBox();
            this.cbIFD = new System.Windows.Forms.CheckBox();
            this.cmbProtocol = new System.Windows.Forms.ComboBox();
            this.btnRetrieveOrganizations = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxRecords)).BeginInit();
            this.gbOrg.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grvOrganizations)).BeginInit();
            this.gbCredentials.SuspendLayout();
            this.gbConnection.SuspendLayout();
            this.SuspendLayout();
            // 
            // clbEntities
            // 
            this.clbEntities.CheckOnClick = true;
            this.clbEntities.FormattingEnabled = true;
            this.clbEntities.Location = new System.Drawing.Point(8, 23);
            this.clbEntities.Name = "clbEntities";
            this.clbEntities.ScrollAlwaysVisible = true;
            this.clbEntities.Size = new System.Drawing.Size(317, 319);
            this.clbEntities.TabIndex = 11;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnOK.ForeColor = System.Drawing.Color.Maroon;
            this.btnOK.Location = new System.Drawing.Point(702, 365);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 20;
            this.btnOK.Text = "Close";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // lbEntities
            // 
            this.lbEntities.AutoSize = true;
            this.lbEntities.Location = new System.Drawing.Point(5, 6);
            this.lbEntities.Name = "lbEntities";
            this.lbEntities.Size = new System.Drawing.Size(121, 13);
            this.lbEntities.TabIndex = 2;
            this.lbEntities.Text = "Select preferred entities:";
            // 
            // lbDiscoveryServer
            // 
            this.lbDiscoveryServer.AutoSize = true;
            this.lbDiscoveryServer.Location = new System.Drawing.Point(3, 45);
            this.lbDiscoveryServer.Name = "lbDiscoveryServer";
            this.lbDiscoveryServer.Size = new System.Drawing.Size(91, 13);
            this.lbDiscoveryServer.TabIndex = 3;
            this.lbDiscoveryServer.Text = "Discovery Server:";
            // 
            // tbServerName
            // 
            this.tbServerName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.tbServerName.Location = new System.Drawing.Point(175, 42);
            this.tbServerName.Name = "tbServerName";
            this.tbServerName.Size = new System.Drawing.Size(202, 20);
            this.tbServerName.TabIndex = 3;
            // 
            // lbProfile
            // 
            this.lbProfile.AutoSize = true;
            this.lbProfile.Location = new System.Drawing.Point(57, 19);
            this.lbProfile.Name = "lbProfile";
            this.lbProfile.Size = new System.Drawing.Size(39, 13);
            this.lbProfile.TabIndex = 5;
            this.lbProfile.Text = "Profile:";
            // 
            // cmbProfile
            // 
            this.cmbProfile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.cmbProfile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProfile.FormattingEnabled = true;
            this.cmbProfile.Location = new System.Drawing.Point(99, 16);
            this.cmbProfile.Name = "cmbProfile";
            this.cmbProfile.Size = new System.Drawing.Size(322, 21);
            this.cmbProfile.TabIndex = 1;
            this.cmbProfile.SelectedIndexChanged += new System.EventHandler(this.cmbProfile_SelectedIndexChanged);
            // 
            // tbUserName
            // 
            this.tbUserName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.tbUserName.Location = new System.Drawing.Point(99, 42);
            this.tbUserName.Name = "tbUserName";
            this.tbUserName.Size = new System.Drawing.Size(322, 20);
            this.tbUserName.TabIndex = 6;
            // 
            // lbUserName
            // 
            this.lbUserName.AutoSize = true;
            this.lbUserName.Location = new System.Drawing.Point(33, 45);
            this.lbUserName.Name = "lbUserName";
            this.lbUserName.Size = new System.Drawing.Size(63, 13);
            this.lbUserName.TabIndex = 11;
            this.lbUserName.Text = "User Name:";
            // 
            // tbPassword
            // 
            this.tbPassword.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.tbPassword.Location = new System.Drawing.Point(99, 68);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new System.Drawing.Size(223, 20);
            this.tbPassword.TabIndex = 7;
            // 
            // lbPassword
            // 
            this.lbPassword.AutoSize = true;
            this.lbPassword.Location = new System.Drawing.Point(40, 71);
            this.lbPassword.Name = "lbPassword";
            this.lbPassword.Size = new System.Drawing.Size(56, 13);
            this.lbPassword.TabIndex = 13;
            this.lbPassword.Text = "Password:";
            // 
            // tbDomain
            // 
            this.tbDomain.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.tbDomain.Location = new System.Drawing.Point(99, 94);
            this.tbDomain.Name = "tbDomain";
            this.tbDomain.Size = new System.Drawing.Size(322, 20);
            this.tbDomain.TabIndex = 8;
            // 
            // lbDomain
            // 
            this.lbDomain.AutoSize = true;
            this.lbDomain.Location = new System.Drawing.Point(51, 97);
            this.lbDomain.Name = "lbDomain";
            this.lbDomain.Size = new System.Drawing.Size(46, 13);
            this.lbDomain.TabIndex = 15;
            this.lbDomain.Text = "Domain:";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.lbMaxRecords);
            this.splitContainer1.Panel1.Controls.Add(this.nudMaxRecords);
            this.splitContainer1.Panel1.Controls.Add(this.gbOrg);
            this.splitContainer1.Panel1.Controls.Add(this.lbOrg);
            this.splitContainer1.Panel1.Controls.Add(this.gbOrganizations);
            this.splitContainer1.Panel1.Controls.Add(this.gbCredentials);
            this.splitContainer1.Panel1.Controls.Add(this.cmbOrg);
            this.splitContainer1.Panel1.Controls.Add(this.gbConnection);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.clbEntities);
            this.splitContainer1.Panel2.Controls.Add(this.lbEntities);
            this.splitContainer1.Size = new System.Drawing.Size(797, 359);
            this.splitContainer1.SplitterDistance = 449;
            this.splitContainer1.TabIndex = 17;
            // 
            // lbMaxRecords
            // 
            this.lbMaxRecords.AutoSize = true;
            this.lbMaxRecords.Location = new System.Drawing.Point(3, 217);
            this.lbMaxRecords.Name = "lbMaxRecords";
            this.lbMaxRecords.Size = new System.Drawing.Size(97, 13);
            this.lbMaxRecords.TabIndex = 9;
            this.lbMaxRecords.Text = "Maximum Records:";
            // 
            // nudMaxRecords
            // 
            this.nudMaxRecords.Increment = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.nudMaxRecords.Location = new System.Drawing.Point(108, 216);
            this.nudMaxRecords.Margin = new System.Windows.Forms.Padding(2);
            this.nudMaxRecords.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            this.nudMaxRecords.Minimum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.nudMaxRecords.Name = "nudMaxRecords";
            this.nudMaxRecords.Size = new System.Drawing.Size(80, 20);
            this.nudMaxRecords.TabIndex = 8;
            this.nudMaxRecords.Value = new decimal(new int[] {
            250,
            0,
            0,
            0});
            // 
            // gbOrg
            // 
            this.gbOrg.Controls.Add(this.grvOrganizations);
            this.gbOrg.Location = new System.Drawing.Point(8, 298);
            this.gbOrg.Name = "gbOrg";
            this.gbOrg.Size = new System.Drawing.Size(431, 55);
            this.gbOrg.TabIndex = 3;
            this.gbOrg.TabStop = false;
            this.gbOrg.Text = "Organization";
            this.gbOrg.Visible = false;
            // 
            // grvOrganizations
            // 
            this.grvOrganizations.AllowUserToAddRows = false;
            this.grvOrganizations.AllowUserToDeleteRows = false;
            this.grvOrganizations.AllowUserToOrderColumns = true;
            this.grvOrganizations.AllowUserToResizeRows = false;
            this.grvOrganizations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grvOrganizations.BackgroundColor = System.Drawing.SystemColors.Window;
            this.grvOrganizations.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.grvOrganizations.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.grvOrganizations.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.grvOrganizations.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.grvOrganizations.Location = new System.Drawing.Point(7, 19);
            this.grvOrganizations.MultiSelect = false;
            this.grvOrganizations.Name = "grvOrganizations";
            this.grvOrganizations.ReadOnly = true;
            this.grvOrganizations.RowHeadersVisible = false;
            this.grvOrganizations.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.grvOrganizations.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.grvOrganizations.ShowCellErrors = false;
            this.grvOrganizations.ShowCellToolTips = false;
            this.grvOrganizations.ShowEditingIcon = false;
            this.grvOrganizations.ShowRowErrors = false;
            this.grvOrganizations.Size = new System.Drawing.Size(413, 29);
            this.grvOrganizations.StandardTab = true;
            this.grvOrganizations.TabIndex = 10;
            // 
            // lbOrg
            // 
            this.lbOrg.AutoSize = true;
            this.lbOrg.Location = new System.Drawing.Point(35, 244);
            this.lbOrg.Name = "lbOrg";
            this.lbOrg.Size = new System.Drawing.Size(69, 13);
            this.lbOrg.TabIndex = 7;
            this.lbOrg.Text = "Organization:";
            // 
            // gbOrganizations
            // 
            this.gbOrganizations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbOrganizations.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbOrganizations.Location = new System.Drawing.Point(3, 285);
            this.gbOrganizations.Name = "gbOrganizations";
            this.gbOrganizations.Size = new System.Drawing.Size(443, 49);
            this.gbOrganizations.TabIndex = 2;
            this.gbOrganizations.TabStop = false;
            this.gbOrganizations.Text = "Organizations (Please highlight desired choice)";
            this.gbOrganizations.Visible = false;
            // 
            // gbCredentials
            // 
            this.gbCredentials.Controls.Add(this.cbOnline);
            this.gbCredentials.Controls.Add(this.cbSavePassword);
            this.gbCredentials.Controls.Add(this.cbUseDefaultCredentials);
            this.gbCredentials.Controls.Add(this.tbUserName);
            this.gbCredentials.Controls.Add(this.tbDomain);
            this.gbCredentials.Controls.Add(this.lbUserName);
            this.gbCredentials.Controls.Add(this.lbDomain);
            this.gbCredentials.Controls.Add(this.lbPassword);
            this.gbCredentials.Controls.Add(this.tbPassword);
            this.gbCredentials.Location = new System.Drawing.Point(8, 83);
            this.gbCredentials.Name = "gbCredentials";
            this.gbCredentials.Size = new System.Drawing.Size(431, 122);
            this.gbCredentials.TabIndex = 1;
            this.gbCredentials.TabStop = false;
            this.gbCredentials.Text = "Credentials";
            // 
            // cbOnline
            // 
            this.cbOnline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbOnline.AutoSize = true;
            this.cbOnline.Location = new System.Drawing.Point(254, 19);
            this.cbOnline.Name = "cbOnline";
            this.cbOnline.Size = new System.Drawing.Size(83, 17);
            this.cbOnline.TabIndex = 16;
            this.cbOnline.Text = "CRM Online";
            this.cbOnline.UseVisualStyleBackColor = true;
            this.cbOnline.Visible = false; // hides CRM Online checkbox - not needed
            // 
            // cbSavePassword
            // 
            this.cbSavePassword.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbSavePassword.AutoSize = true;
            this.cbSavePassword.Location = new System.Drawing.Point(327, 70);
            this.cbSavePassword.Name = "cbSavePassword";
            this.cbSavePassword.Size = new System.Drawing.Size(100, 17);
            this.cbSavePassword.TabIndex = 9;
            this.cbSavePassword.Text = "Save Password";
            this.cbSavePassword.UseVisualStyleBackColor = true;
            // 
            // cbUseDefaultCredentials
            // 
            this.cbUseDefaultCredentials.AutoSize = true;
            this.cbUseDefaultCredentials.Checked = true;
            this.cbUseDefaultCredentials.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbUseDefaultCredentials.Location = new System.Drawing.Point(100, 19);
            this.cbUseDefaultCredentials.Name = "cbUseDefaultCredentials";
            this.cbUseDefaultCredentials.Size = new System.Drawing.Size(137, 17);
            this.cbUseDefaultCredentials.TabIndex = 5;
            this.cbUseDefaultCredentials.Text = "Use Default Credentials";
            this.cbUseDefaultCredentials.UseVisualStyleBackColor = true;
            this.cbUseDefaultCredentials.CheckedChanged += new System.EventHandler(this.cbUseDefaultCredentials_CheckedChanged);
            // 
            // cmbOrg
            // 
            this.cmbOrg.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbOrg.FormattingEnabled = true;
            this.cmbOrg.Location = new System.Drawing.Point(108, 242);
            this.cmbOrg.Name = "cmbOrg";
            this.cmbOrg.Size = new System.Drawing.Size(321, 21);
            this.cmbOrg.TabIndex = 6;
            this.cmbOrg.SelectedIndexChanged += new System.EventHandler(this.cmbOrg_SelectedIndexChanged);
            // 
            // gbConnection
            // 
            this.gbConnection.Controls.Add(this.cmbProfile);
            this.gbConnection.Controls.Add(this.cbIFD);
            this.gbConnection.Controls.Add(this.tbServerName);
            this.gbConnection.Controls.Add(this.cmbProtocol);
            this.gbConnection.Controls.Add(this.lbDiscoveryServer);
            this.gbConnection.Controls.Add(this.lbProfile);
            this.gbConnection.Location = new System.Drawing.Point(8, 6);
            this.gbConnection.Name = "gbConnection";
            this.gbConnection.Size = new System.Drawing.Size(431, 70);
            this.gbConnection.TabIndex = 0;
            this.gbConnection.TabStop = false;
            this.gbConnection.Text = "Connection";
            // 
            // cbIFD
            // 
            this.cbIFD.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbIFD.AutoSize = true;
            this.cbIFD.Location = new System.Drawing.Point(383, 44);
            this.cbIFD.Name = "cbIFD";
            this.cbIFD.Size = new System.Drawing.Size(43, 17);
            this.cbIFD.TabIndex = 4;
            this.cbIFD.Text = "IFD";
            this.cbIFD.UseVisualStyleBackColor = true;
            this.cbIFD.CheckedChanged += new System.EventHandler(this.cbIFD_CheckedChanged);
            // 
            // cmbProtocol
            // 
            this.cmbProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProtocol.FormattingEnabled = true;
            this.cmbProtocol.Items.AddRange(new object[] {
            "http://",
            "https://"});
            this.cmbProtocol.Location = new System.Drawing.Point(99, 42);
            this.cmbProtocol.Name = "cmbProtocol";
            this.cmbProtocol.Size = new System.Drawing.Size(71, 21);
            this.cmbProtocol.TabIndex = 2;
            // 
            // btnRetrieveOrganizations
            // 
            this.btnRetrieveOrganizations.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnRetrieveOrganizations.ForeColor = System.Drawing.Color.Blue;
            this.btnRetrieveOrganizations.Location = new System.Drawing.Point(15, 365);
            this.btnRetrieveOrganizations.Name = "btnRetrieveOrganizations";
            this.btnRetrieveOrganizations.Size = new System.Drawing.Size(75, 23);
            this.btnRetrieveOrganizations.TabIndex = 12;
            this.btnRetrieveOrganizations.Text = "Connect";
            this.btnRetrieveOrganizations.UseVisualStyleBackColor = true;
            this.btnRetrieveOrganizations.Click += new System.EventHandler(this.btnRetrieveOrganizations_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.Location = new System.Drawing.Point(95, 365);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 21;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Visible = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // Form2
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(797, 394);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnRetrieveOrganizations);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(798, 269);
            this.Name = "Form2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Settings";
            this.TopMost = true;
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxRecords)).EndInit();
            this.gbOrg.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grvOrganizations)).EndInit();
            this.gbCredentials.ResumeLayout(false);
            this.gbCredentials.PerformLayout();
            this.gbConnection.ResumeLayout(false);
            this.gbConnection.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
