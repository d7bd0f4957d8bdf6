/*
 * Covers start-up and connection: the first start with no saved profile, and the organization and
 * entity lists a connection fills. It also checks how the last choices come back at later starts,
 * and the checks the Settings dialog makes before logging in. Settings is reached through Form1's
 * form2 field. Modal windows and message boxes are caught by UI hooks set just before the click
 * that raises them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader;
using Xunit;

namespace DocumentUploader.Tests
{
    public class StartAndConnectTests
    {
        [Fact]
        public void Start_OpensSettingsWithoutProfile_AndQueuesTheCommandLineFiles()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    // Form1 is built directly rather than through Session.Start, so no profile
                    // exists and showing it opens Settings as a modal. The hook records that it
                    // was that dialog and presses OK.
                    Form1 form = new Form1();
                    Form2 settings = UI.Get<Form2>(form, "form2");
                    bool settingsOpened = false;
                    UI.OnModal(f => { settingsOpened = f == settings; UI.Click(settings.btnOK); return true; });
                    form.Show();
                    UI.Pump(() => settingsOpened);

                    Assert.Equal("BRIDEVIK Document Uploader v.1.0.0.0", form.Text);
                    // The runner's own arguments are this process's command line: the files among
                    // them are queued, in name order.
                    List<string> args = Environment.GetCommandLineArgs().Skip(1).Where(File.Exists).Select(Path.GetFileName).ToList();
                    // Needs the test runner to pass at least one existing file path on its command
                    // line; otherwise there is nothing to compare.
                    Assert.NotEmpty(args);
                    // Only file names are kept, sorted by name, and the label shows their count.
                    Assert.Equal(args.OrderBy(a => a).ToList(), form.a_filenames);
                    Assert.Equal(args.Count.ToString(), form.lbFilesTotal2.Text);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void Connect_ListsTheOrganization_AndTheLastChoicesComeBackAtTheNextStart()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    Form2 settings = UI.Get<Form2>(form, "form2");
                    // After Settings is confirmed, the connection lists a single organization, and
                    // both windows show it as chosen.
                    Assert.Equal(1, form.tbOrganizations.Rows.Count);
                    Assert.Equal("bridevik", form.tbOrganizations.Rows[0]["colName"]);
                    Assert.Equal("BRIDEVIK Sample", form.cmbOrg.Text);
                    Assert.Equal("BRIDEVIK Sample", settings.cmbOrg.Text);
                    Assert.Contains("BRIDEVIK URL: http://127.0.0.1:8765", form.tbLog.Text);
                    // No Tools page: the entities come by the slow method, importable ones only.
                    Assert.Contains("Getting entities list (slow method) ... Done!", form.tbLog.Text);
                    // Only the display text of each entity item is compared, so the check holds
                    // whatever the items carry besides.
                    List<string> entities = form.cmbEntity.Items.Cast<ComboBoxItem>().Select(i => i.Text).ToList();
                    Assert.Contains("Drawings", entities);
                    Assert.DoesNotContain("BRIDEVIK Settings", entities);

                    Session.SelectEntity(form, "bridevik_drawing");
                    form.rbLinkAllToExisting.Checked = true;
                    // The saved password is not kept in plain text.
                    string saved = (string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey(form.RegistryPathForProfiles + "\\bridevik.crm4.dynamics.com").GetValue("Password");
                    Assert.NotEqual("", saved);
                    Assert.DoesNotContain("sample-secret", saved);
                    form.Dispose();

                    // The profile made in Settings is picked once in the main window; the
                    // organization and entity come back, and from then on the profile too.
                    Form1 next = session.Start();
                    // A new start lists no organizations until a profile is picked. Choosing index
                    // 0 and letting the form go idle loads the profile's last organization, entity
                    // and action.
                    Assert.Empty(next.cmbOrg.Items);
                    next.cmbProfile.SelectedIndex = 0;
                    UI.Idle(next);
                    Assert.Equal("BRIDEVIK Sample", next.cmbOrg.Text);
                    Assert.Equal("Drawings", next.cmbEntity.Text);
                    Assert.True(next.rbLinkAllToExisting.Checked);
                    next.Dispose();

                    Form1 third = session.Start();
                    // By the third start the profile itself is chosen without help.
                    Assert.Equal("bridevik.crm4.dynamics.com", third.cmbProfile.Text);
                    Assert.Equal("Drawings", third.cmbEntity.Text);
                    third.Dispose();
                });
            }
        }

        [Fact]
        public void Settings_EmptyFieldsGiveTheirMessages_AndAWrongSecretIsLogged()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start(false);
                    Form2 settings = UI.Get<Form2>(form, "form2");
                    List<string> messages = new List<string>();
                    // With default credentials off, server name, user name and password are all
                    // required and checked in that order. Each click reports only the first one
                    // still missing.
                    settings.cbUseDefaultCredentials.Checked = false;
                    // The hook is set again before each click, and every message lands in the same
                    // list.
                    UI.OnMessage(messages);
                    UI.Click(settings.btnRetrieveOrganizations);
                    settings.tbServerName.Text = "bridevik.crm4.dynamics.com";
                    UI.OnMessage(messages);
                    UI.Click(settings.btnRetrieveOrganizations);
                    settings.tbUserName.Text = "6f1c2b9e-0d4a-4c3e-9a51-2b7d8e4f1a20";
                    UI.OnMessage(messages);
                    UI.Click(settings.btnRetrieveOrganizations);
                    Assert.Equal(new[] { "Please specify Server Name!", "Please specify User Name!", "Please specify Password!" }, messages);

                    UI.OnMessage(messages);
                    // A wrong password fails the login. The error goes to the log, a message box
                    // asks to check the credentials, and no organization is listed.
                    Session.FillSettings(settings, "wrong-secret");
                    Assert.Contains("ERROR: Unable to login to Dynamics CRM: Authentication failed", form.tbLog.Text);
                    Assert.Equal("No connection could be made.  Please check the username and password before trying again.", messages.Last());
                    Assert.Empty(form.cmbOrg.Items);

                    // A user name that holds its domain is not given the Domain field again.
                    settings.cmbProtocol.SelectedIndex = 0;
                    settings.tbServerName.Text = "localhost";
                    settings.tbUserName.Text = "jo@corp";
                    settings.tbDomain.Text = "corp";
                    UI.OnMessage(messages);
                    UI.Click(settings.btnRetrieveOrganizations);
                    Assert.Equal("jo@corp", form.UserName);
                    form.Dispose();
                });
            }
        }
    }
}
