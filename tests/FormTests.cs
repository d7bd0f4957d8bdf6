/*
 * Drives the uploader's main form and its settings form through the UI and Session helpers,
 * checking the entity and parent pickers, the log, help and quit buttons, and the file queue, plus
 * how OutlookDataObject reads drag data. Each form test opens a Session, runs its steps inside
 * UI.Run, starts the main form from the session and disposes the form before the session ends. The
 * Descriptor helper builds the file-group descriptor blob that both the OutlookDataObject test and
 * the form's drop handler test are fed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader;
using Xunit;

namespace DocumentUploader.Tests
{
    public class FormTests
    {
        [Fact]
        public void PreferredEntities_TickedInSettings_AreTheOnlyOnesListed()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    Form2 settings = UI.Get<Form2>(form, "form2");
                    for (int i = 0; i < settings.clbEntities.Items.Count; i++)
                    {
                        string text = settings.clbEntities.Items[i].ToString();
                        // Every item is set, not only the two wanted ones, so any entity ticked
                        // beforehand is cleared and the combo must then list exactly these two, in
                        // this order.
                        settings.clbEntities.SetItemChecked(i, text == "Drawings" || text == "Projects");
                    }
                    UI.Click(settings.btnOK);
                    Assert.Equal(new[] { "Drawings", "Projects" }, form.cmbEntity.Items.Cast<ComboBoxItem>().Select(i => i.Text));
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void Entity_ShowsItsParents_AndTypedTextListsMatchingRecords()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    Session.SelectEntity(form, "bridevik_drawing");
                    Assert.True(form.gbParents.Visible);
                    // One label ends in an asterisk and the other does not, and only two parent
                    // boxes are expected for this entity, so the third stays hidden.
                    Assert.Equal("Project:*", form.lbParent1.Text);
                    Assert.Equal("Phase:", form.lbParent2.Text);
                    Assert.False(form.cmbParent3.Visible);
                    Assert.True(form.rbLinkAllToNewRevision.Visible);

                    // Typed text lists the matching records after a blank item, and stays typed.
                    UI.Type(form.cmbParent1, "harb");
                    // Lowercase "harb" matches both records, so the search ignores case, and the
                    // matches are listed after a leading blank item.
                    Assert.Equal(new[] { "", "Harbour Bridge", "Harbour Tunnel" }, form.cmbParent1.Items.Cast<ComboBoxItem>().Select(i => i.Text));
                    // Nothing is selected and the caret sits at 4, the length of "harb", so the
                    // typed text is neither replaced by a match nor moved.
                    Assert.Equal(-1, form.cmbParent1.SelectedIndex);
                    Assert.Equal("harb", form.cmbParent1.Text);
                    Assert.Equal(4, form.cmbParent1.SelectionStart);
                    UI.Type(form.cmbParent2, "design");
                    // Three items are the blank plus the two phases named Design, since no project
                    // is chosen yet.
                    Assert.Equal(3, form.cmbParent2.Items.Count);

                    // An exact unique name selects that record, not the item before it.
                    UI.Type(form.cmbParent1, "");
                    UI.Type(form.cmbParent1, "city library");
                    Assert.Equal("City Library", form.cmbParent1.SelectedItem.ToString());
                    UI.Type(form.cmbParent1, "");
                    UI.Type(form.cmbParent1, "harbour bridge");
                    Assert.Equal("Harbour Bridge", form.cmbParent1.SelectedItem.ToString());
                    // A phase typed before the project is searched again when the project is picked.
                    UI.Pick(form.cmbParent1, 1);
                    Assert.Equal(2, form.cmbParent2.Items.Count);
                    UI.Type(form.cmbParent2, "");

                    // Two phases are named Design; the project picked first leaves one.
                    UI.Type(form.cmbParent2, "design");
                    Assert.Equal(2, form.cmbParent2.Items.Count);
                    // With the project fixed, "design" is an exact unique match, so index 1 (the
                    // record, not the blank before it) is selected.
                    Assert.Equal(1, form.cmbParent2.SelectedIndex);

                    // Existing records are filtered by the parents; MaxRecords caps the list.
                    form.rbLinkAllToExisting.Checked = true;
                    UI.Type(form.cmbExistingRecord, "d-10");
                    // Only one drawing starting with D-10 lies under the chosen project and phase.
                    Assert.Equal(new[] { "", "D-100 General Arrangement" }, form.cmbExistingRecord.Items.Cast<ComboBoxItem>().Select(i => i.Text));
                    UI.Type(form.cmbParent2, "");
                    UI.Type(form.cmbExistingRecord, "");
                    // With the phase cleared, two drawings match "d-10", and MaxRecords 1 keeps
                    // one of them: the list holds the blank plus one record, the log reports the
                    // cut and the box takes morerecords_color.
                    form.MaxRecords = 1;
                    UI.Type(form.cmbExistingRecord, "d-10");
                    Assert.Contains("Found 2 record(s), but only top 1 records retrieved.", form.tbLog.Text);
                    Assert.Equal(2, form.cmbExistingRecord.Items.Count);
                    Assert.Equal(form.morerecords_color, form.cmbExistingRecord.BackColor);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void LogHelpAndQuit_DoWhatTheirButtonsSay()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start(false);
                    UI.Click(form.btnLog);
                    // The log button toggles the window between 600 and 407 pixels high, and the
                    // opened log box must end inside the client area.
                    Assert.Equal(600, form.Height);
                    Assert.True(form.tbLog.Visible);
                    Assert.True(form.tbLog.Bottom <= form.ClientSize.Height, "The log box ends at " + form.tbLog.Bottom + ", below the window's client area (" + form.ClientSize.Height + ").");
                    UI.Click(form.btnLog);
                    Assert.Equal(407, form.Height);
                    Assert.False(form.tbLog.Visible);

                    List<string> messages = new List<string>();
                    // From here on, messages collects the text of each message box shown, so index
                    // 0 is the help text and index 1 is the quit prompt.
                    UI.OnMessage(messages);
                    UI.Click(form.btnHelp);
                    Assert.StartsWith("BRIDEVIK Document Uploader v.1.0.0.0", messages[0]);
                    Assert.Contains("Upload", messages[0]);

                    // Closing only minimises; Quit asks first.
                    FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
                    // The closing handler is called directly with a user-closing reason and must
                    // cancel, and a real Close followed by DoEvents must leave the form visible.
                    UI.Call(form, "Form1_FormClosing", form, closing);
                    Assert.True(closing.Cancel);
                    form.Close();
                    Application.DoEvents();
                    Assert.True(form.Visible);
                    // Answering No leaves allowToClose false, and answering Yes to the same prompt
                    // sets it.
                    UI.OnMessage(messages, DialogResult.No);
                    UI.Click(form.btnQuit);
                    Assert.Equal("Are you sure you want to quit the program?", messages[1]);
                    Assert.False(form.allowToClose);
                    UI.OnMessage(messages, DialogResult.Yes);
                    UI.Click(form.btnQuit);
                    Assert.True(form.allowToClose);
                    form.Dispose();
                });
            }
        }

        static MemoryStream Descriptor(string[] names, bool unicode)
        {
            // Each record follows the Windows FILEDESCRIPTOR layout, 72 bytes of fields and then a
            // 260-character name, so a record is 332 bytes for ANSI and 592 for Unicode.
            int charsize = unicode ? 2 : 1;
            MemoryStream ms = new MemoryStream();
            // A 4-byte item count comes first, in the machine's byte order.
            ms.Write(BitConverter.GetBytes(names.Length), 0, 4);
            foreach (string name in names)
            {
                byte[] record = new byte[72 + 260 * charsize];
                byte[] bytes = unicode ? Encoding.Unicode.GetBytes(name) : Encoding.ASCII.GetBytes(name);
                // The name is copied to offset 72 and the rest of the record stays zero, which
                // ends the name, and a name longer than 260 characters would not fit, so
                // Array.Copy would throw.
                Array.Copy(bytes, 0, record, 72, bytes.Length);
                ms.Write(record, 0, record.Length);
            }
            // The stream is returned with its position at the end of what was written.
            return ms;
        }

        [Fact]
        public void OutlookDataObject_ReadsTheNamesOfBothDescriptorForms_AndOneStreamPerName()
        {
            DataObject ansi = new DataObject();
            ansi.SetData("FileGroupDescriptor", Descriptor(new[] { "a.txt", "bb.pdf" }, false));
            ansi.SetData("FileContents", new MemoryStream[] { new MemoryStream(new byte[] { 1 }), new MemoryStream(new byte[] { 2, 3 }) });
            OutlookDataObject data = new OutlookDataObject(ansi);
            Assert.Equal(new[] { "a.txt", "bb.pdf" }, (string[])data.GetData("FileGroupDescriptor"));
            // There is one stream per name, with lengths 1 and 2 matching the contents set above.
            Assert.Equal(new[] { 1L, 2L }, ((MemoryStream[])data.GetData("FileContents")).Select(m => m.Length));

            DataObject unicode = new DataObject();
            // Both descriptor forms are present with different names, and the Unicode one must
            // win, while a format other than the descriptors passes through unchanged.
            unicode.SetData("FileGroupDescriptor", Descriptor(new[] { "x" }, false));
            unicode.SetData("FileGroupDescriptorW", Descriptor(new[] { "Überblick.docx" }, true));
            unicode.SetData("Text", "other");
            data = new OutlookDataObject(unicode);
            Assert.Equal(new[] { "Überblick.docx" }, (string[])data.GetData("FileGroupDescriptor"));
            Assert.Equal("other", data.GetData("Text"));
        }

        [Fact]
        public void FileQueue_DroppedFilesAndMailAttachments_AreCountedAndRemoved()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start(false);
                    string b = session.NewFile("b.txt", "B");
                    string a = session.NewFile("a.txt", "A");
                    string folder = Path.Combine(session.Folder, "folder");
                    Directory.CreateDirectory(folder);
                    DataObject files = new DataObject(DataFormats.FileDrop, new[] { b, folder, a });
                    UI.Call(form, "Form1_DragDrop", form, new DragEventArgs(files, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    // The drop order was b, folder, a, and the queue holds the two files sorted by
                    // name and leaves the folder out.
                    Assert.Equal(new[] { "a.txt", "b.txt" }, form.a_filenames);

                    DataObject mail = new DataObject();
                    mail.SetData("FileGroupDescriptor", Descriptor(new[] { "mail1.txt", "mail2.txt" }, false));
                    mail.SetData("FileContents", new MemoryStream[] { new MemoryStream(Encoding.ASCII.GetBytes("one")), new MemoryStream(Encoding.ASCII.GetBytes("two")) });
                    UI.Call(form, "Form1_DragDrop", form, new DragEventArgs(mail, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    Assert.Equal(new[] { "a.txt", "b.txt", "mail1.txt", "mail2.txt" }, form.a_filenames);
                    // The attachments follow the two files, at indexes 2 and 3, and each one's
                    // contents are kept both as bytes and in a file on disk.
                    Assert.Equal("two", File.ReadAllText(form.a_filepaths[3]));
                    Assert.Equal("one", Encoding.ASCII.GetString(form.a_filecontent[2]));
                    Assert.Equal("4", form.lbFilesTotal2.Text);
                    Assert.Equal("4", form.lbFilesNotUploaded2.Text);
                    Assert.Equal("2 files have been added from Outloook", form.lbProcessedFile.Text);

                    // Remove clears all four entries and resets the total count to 0.
                    UI.Click(form.btnRemove);
                    Assert.Empty(form.a_filenames);
                    Assert.Equal("0", form.lbFilesTotal2.Text);
                    form.Dispose();
                });
            }
        }
    }
}
