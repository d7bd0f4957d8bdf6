/*
 * Checks the four upload actions of Form1 and how it handles missing input, failures and a stop
 * request. Prepare connects, picks the drawing entity with the project parent and queues text
 * files. A test then picks an action by radio button, and Upload presses Process and pumps
 * messages until bgWorker is null. Results are read from the session's records, the files stored
 * under each record's id, the count labels and the log. Tests that reach the server start the
 * Session's tools first; stopping them, or a test listener, gives the failure cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader;
using Xunit;

namespace DocumentUploader.Tests
{
    public class UploadTests
    {
        /// <summary>Connects, picks bridevik_drawing with the project Harbour Bridge and queues two files.</summary>
        static Form1 Prepare(Session session, params string[] names)
        {
            Form1 form = session.Start();
            Session.SelectEntity(form, "bridevik_drawing");
            UI.Type(form.cmbParent1, "harbour bridge");
            UI.Pick(form.cmbParent1, 1);
            // Each file holds "content of " plus its name, which is the text Stored results are
            // compared against.
            foreach (string name in names) form.addFile(session.NewFile(name, "content of " + name));
            return form;
        }

        static void PickExisting(Form1 form, string name)
        {
            // The name is typed in lower case, and the selected item must still be the record with
            // the exact name.
            UI.Type(form.cmbExistingRecord, name.ToLower());
            Assert.Equal(name, form.cmbExistingRecord.SelectedItem.ToString());
        }

        static void Upload(Form1 form)
        {
            UI.Click(form.btnProcess);
            UI.Pump(() => form.bgWorker == null);
        }

        string Stored(Session session, string entity, Guid id, string name)
        {
            string path = Path.Combine(session.UploadsFolder, entity, id.ToString(), name);
            // Gives null when no file was stored, so a missing file fails the comparison instead
            // of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        static void AssertAllUploaded(Form1 form)
        {
            Assert.Contains("Finished! All files have been uploaded!", form.tbLog.Text);
            // Fits runs of exactly two files: two in total, two uploaded, none left, and the queue
            // emptied.
            Assert.Equal(new[] { "2", "2", "0" }, new[] { form.lbFilesTotal2.Text, form.lbFilesUploaded2.Text, form.lbFilesNotUploaded2.Text });
            Assert.Empty(form.a_filenames);
        }

        [Fact]
        public void Action1_CreatesARecordPerFile_WithTheParent_AndTheEntitiesComeByTheFastMethod()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = Prepare(session, "a.txt", "b.txt");
                    // With the tools started, the entity list comes by the fast method, and no
                    // step of the start logs a failure.
                    Assert.Contains("Getting entities list (fast method) ... Done!", form.tbLog.Text);
                    Assert.DoesNotContain("Failed!", form.tbLog.Text);
                    form.rbCreateNewPerFile.Checked = true;
                    Upload(form);
                    AssertAllUploaded(form);
                    List<Entity> created = session.Records("bridevik_drawing").Where(e => ((string)e["bridevik_name"]).StartsWith("File")).ToList();
                    // Creating per file names each record File plus the quoted file name, in queue
                    // order.
                    Assert.Equal(new[] { "File \"a.txt\"", "File \"b.txt\"" }, created.Select(e => (string)e["bridevik_name"]));
                    // The project reference of each new record is looked up among the projects to
                    // show it names Harbour Bridge.
                    Assert.All(created, e => Assert.Equal("Harbour Bridge", session.Records("bridevik_project").Single(p => p.Id == ((EntityReference)e["bridevik_projectid"]).Id)["bridevik_name"]));
                    Assert.Equal("content of a.txt", Stored(session, "bridevik_drawing", created[0].Id, "a.txt"));
                    Assert.Equal("content of b.txt", Stored(session, "bridevik_drawing", created[1].Id, "b.txt"));
                    form.Dispose();

                    // The records are there at the next start.
                    Form1 next = session.Start();
                    next.cmbProfile.SelectedIndex = 0;
                    UI.Idle(next);
                    Assert.Equal("Drawings", next.cmbEntity.Text);
                    next.rbLinkAllToExisting.Checked = true;
                    // The new records are found again through the existing-record search of the
                    // next start.
                    UI.Type(next.cmbExistingRecord, "file \"a.txt\"");
                    Assert.Equal("File \"a.txt\"", next.cmbExistingRecord.SelectedItem.ToString());
                    next.Dispose();
                });
            }
        }

        [Fact]
        public void Action2_CreatesOneRecordForAllFiles_WhileTheUIThreadWaitsInItsLoop_WithTheLogScrolling()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                Form1 form = null;
                IntPtr window = IntPtr.Zero;
                UI.Run(() =>
                {
                    form = Prepare(session, "a.txt", "b.txt");
                    form.rbCreateNewForAll.Checked = true;
                    UI.Click(form.btnLog);
                    // Forty log lines make the log long enough to scroll while the upload appends
                    // to it.
                    for (int i = 0; i < 40; i++) form.logWrite("line " + i);
                    // The log's handle is taken here, on the UI thread, for the wait that runs
                    // outside UI.Run.
                    window = form.tbLog.Handle;
                    UI.Click(form.btnProcess);
                });
                // As in the program, the UI thread is back in its message loop during the upload.
                Assert.True(UI.WaitInLoop(() => form.bgWorker == null, window), "The upload did not end in time");
                UI.Run(() =>
                {
                    AssertAllUploaded(form);
                    // Creating one record for all files makes a single record named from "Files
                    // uploaded on ", and it holds both files.
                    Entity created = session.Records("bridevik_drawing").Single(e => ((string)e["bridevik_name"]).StartsWith("Files uploaded on "));
                    Assert.Equal("content of a.txt", Stored(session, "bridevik_drawing", created.Id, "a.txt"));
                    Assert.Equal("content of b.txt", Stored(session, "bridevik_drawing", created.Id, "b.txt"));
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void Action3_AttachesEveryFileToTheExistingRecord()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = Prepare(session, "a.txt", "b.txt");
                    form.rbLinkAllToExisting.Checked = true;
                    PickExisting(form, "D-100 General Arrangement");
                    Upload(form);
                    AssertAllUploaded(form);
                    // Linking to an existing record adds no drawing; both files sit under the id
                    // of D-100.
                    Guid d100 = session.Records("bridevik_drawing").Single(e => (string)e["bridevik_number"] == "D-100").Id;
                    Assert.Equal("content of a.txt", Stored(session, "bridevik_drawing", d100, "a.txt"));
                    Assert.Equal("content of b.txt", Stored(session, "bridevik_drawing", d100, "b.txt"));
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void Action4_AttachesEveryFileToANewRevision_WithItsSendContactsAndNotifications()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = Prepare(session, "a.txt", "b.txt");
                    form.rbLinkAllToNewRevision.Checked = true;
                    PickExisting(form, "D-100 General Arrangement");
                    Upload(form);
                    AssertAllUploaded(form);
                    List<Entity> d100 = session.Records("bridevik_drawing").Where(e => (string)e["bridevik_number"] == "D-100").ToList();
                    // A new revision leaves two D-100 records: the older one is finalized, and the
                    // new one is revision 4 and open.
                    Assert.Equal(2, d100.Count);
                    Assert.True((bool)d100[0]["bridevik_finalized"]);
                    Assert.Equal("4", d100[1]["bridevik_revision"]);
                    Assert.False((bool)d100[1]["bridevik_finalized"]);
                    // The drawing file name field is not carried over to the new revision.
                    Assert.False(d100[1].Contains("bridevik_drawing_filename"));
                    Assert.Equal("content of a.txt", Stored(session, "bridevik_drawing", d100[1].Id, "a.txt"));
                    Assert.Equal("content of b.txt", Stored(session, "bridevik_drawing", d100[1].Id, "b.txt"));
                    // The new revision gets one send contact and one change notification, the
                    // latter with do-not-send set.
                    Assert.Single(session.Records("bridevik_drawingsendcontact"), e => ((EntityReference)e["bridevik_drawingid"]).Id == d100[1].Id);
                    Assert.Single(session.Records("bridevik_drawingchangenotification"), e => ((EntityReference)e["bridevik_drawingid"]).Id == d100[1].Id && (bool)e["bridevik_donotsend"]);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void NewRevision_NumbersARevisionWithoutOneAs1_AndANonNumericOneAsUnknown()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = Prepare(session);
                    // The parent text is cleared; the new revision is taken from the picked
                    // existing record.
                    UI.Type(form.cmbParent1, "");
                    foreach (string name in new[] { "D-101 Sections", "D-102 Details" })
                    {
                        form.rbCreateNewPerFile.Checked = true;
                        form.rbLinkAllToNewRevision.Checked = true;
                        form.addFile(session.NewFile("x.txt", "x"));
                        PickExisting(form, name);
                        Upload(form);
                        // Each pass uploads its single file and empties the queue before the next
                        // one.
                        Assert.Empty(form.a_filenames);
                    }
                    List<Entity> drawings = session.Records("bridevik_drawing");
                    // D-101's revision is not a number, so its next revision is "???"; D-102 has
                    // none, so its next is "1".
                    Assert.Equal("???", drawings.Last(e => (string)e["bridevik_number"] == "D-101")["bridevik_revision"]);
                    Assert.Equal("1", drawings.Last(e => (string)e["bridevik_number"] == "D-102")["bridevik_revision"]);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void Upload_ChecksFilesTheExistingRecordAndMandatoryParents()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    Session.SelectEntity(form, "bridevik_drawing");
                    form.rbCreateNewPerFile.Checked = true;
                    // The checks run in turn: no files first, then a missing mandatory parent for
                    // a new record, then, once an existing record is wanted, no record picked.
                    UI.Click(form.btnProcess);
                    Assert.Equal("No files to upload to CRM! Please add some files to the program first!", form.lbProcessedFile.Text);
                    form.addFile(session.NewFile("a.txt", "A"));
                    UI.Click(form.btnProcess);
                    Assert.Equal("Please specify mandatory Parent 1 (Project)", form.lbProcessedFile.Text);
                    form.rbLinkAllToExisting.Checked = true;
                    UI.Click(form.btnProcess);
                    Assert.Equal("Existing record is not selected!", form.lbProcessedFile.Text);
                    // None of the failed checks starts the worker or takes the file out of the
                    // queue.
                    Assert.Null(form.bgWorker);
                    Assert.Single(form.a_filenames);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void FailedFiles_StayQueuedWithTheirError_AndUploadWhenTheToolsPageIsBack()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = Prepare(session, "a.txt", "b.txt");
                    // The tools stop after Prepare, so connecting and listing entities have worked
                    // but every file's upload fails.
                    session.StopTools();
                    form.rbCreateNewPerFile.Checked = true;
                    Upload(form);
                    Assert.Equal(2, form.a_filenames.Count);
                    Assert.Equal(new[] { "2", "0", "2" }, new[] { form.lbFilesTotal2.Text, form.lbFilesUploaded2.Text, form.lbFilesNotUploaded2.Text });
                    // Failed files stay queued, the labels count them as not uploaded, and the log
                    // says to press Upload again.
                    Assert.Contains("But 2 files have not been uploaded. Click Upload button to try to upload them again.", form.tbLog.Text);
                    Assert.Contains("ERROR: ", form.tbLog.Text);

                    session.StartTools();
                    // Once the tools are back, the same queue uploads without the files being
                    // added again.
                    Upload(form);
                    AssertAllUploaded(form);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void ThePagesAnswers_FailureWithItsException_AnEmptyReply_AndStopAfterTheCurrentFile()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = Prepare(session, "a.txt", "b.txt", "c.txt");
                    session.StopTools();
                    form.rbCreateNewPerFile.Checked = true;
                    // The test's own page: the answers below in turn; the third waits for Stop.
                    Queue<string> answers = new Queue<string>(new[] { "<result success=\"0\"><exception>Disk full</exception></result>", "", "<result success=\"1\"/>" });
                    ManualResetEvent third = new ManualResetEvent(false), stopped = new ManualResetEvent(false);
                    HttpListener listener = new HttpListener();
                    listener.Prefixes.Add("http://127.0.0.1:8765/");
                    listener.Start();
                    Thread page = new Thread(() =>
                    {
                        // Only this thread takes answers from the queue. Before the last answer it
                        // sets third and holds the reply until stopped, so the test can press Stop
                        // while c.txt is in flight.
                        while (answers.Count > 0)
                        {
                            HttpListenerContext context = listener.GetContext();
                            if (answers.Count == 1) { third.Set(); stopped.WaitOne(); }
                            byte[] bytes = Encoding.UTF8.GetBytes(answers.Dequeue());
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                    });
                    page.Start();
                    UI.Click(form.btnProcess);
                    // Pumping until third is set means the first two files have been answered and
                    // the third is waiting.
                    UI.Pump(() => third.WaitOne(0));
                    // No files are dropped into the queue while the upload takes them from it.
                    Assert.False(form.AllowDrop);
                    // A second click on Process during the upload asks it to stop. The file in
                    // flight still finishes, since the answer released next reports success.
                    UI.Click(form.btnProcess);
                    stopped.Set();
                    UI.Pump(() => form.bgWorker == null);
                    listener.Stop();

                    // The first answer's exception text is logged and the empty second reply also
                    // fails, so a.txt and b.txt stay queued and only c.txt counts as uploaded.
                    Assert.Contains("FAILED!\r\nERROR: Disk full", form.tbLog.Text);
                    Assert.Contains("Uploading process stopped by user!", form.tbLog.Text);
                    Assert.Equal(new[] { "a.txt", "b.txt" }, form.a_filenames);
                    Assert.Equal("1", form.lbFilesUploaded2.Text);
                    // Dropping files is allowed again once the upload has ended.
                    Assert.True(form.AllowDrop);
                    form.Dispose();
                });
            }
        }
    }
}
