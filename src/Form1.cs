/*
 * Collects files from Explorer drops, Outlook drops, an open-file dialog or the command line, and
 * hands each one in turn to sendFileToCRM on a BackgroundWorker. Every added file goes into three
 * parallel lists (display name, path, bytes) at the same index. The worker walks those lists with
 * processingFileIndex, removing each file that uploads and stepping past each one that fails, so
 * the next Upload press retries only the leftovers. The Upload button doubles as Stop through its
 * Tag, and while a run is active the completion handler is what turns the locked controls back on.
 * The counters totalFilesCount and processedFilesCount drive the labels and the progress bar, and
 * the chosen upload action is remembered per entity in the current user's registry.
 */
using System;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader.OCR;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        public System.Data.DataSet dsOrganizations;
        public System.Data.DataTable tbOrganizations;

        public Microsoft.Win32.RegistryKey regkey_root;

        /// <summary>
        /// Created in the constructor with this form passed in; Form1_Shown reads its cmbProfile
        /// item count to decide whether to open Settings.
        /// </summary>
        Form2 form2;
        /// <summary>
        /// Only used during an OCR upload, where its per-file lists share indexes with a_filenames
        /// and must be trimmed at the same index whenever a file is removed.
        /// </summary>
        Form3 form3;

        public System.Windows.Forms.OpenFileDialog openFileDialog1;
        public System.Windows.Forms.Button btnAdd;
        public System.Windows.Forms.Panel panel1;
        public System.Windows.Forms.SplitContainer splitContainer1;
        public System.Windows.Forms.Label lbParent4;
        public System.Windows.Forms.ComboBox cmbParent4;
        public System.Windows.Forms.Label lbParent3;
        public System.Windows.Forms.ComboBox cmbParent3;
        public System.Windows.Forms.Label lbParent2;
        public System.Windows.Forms.ComboBox cmbParent2;
        public System.Windows.Forms.Label lbParent1;
        public System.Windows.Forms.ComboBox cmbParent1;
        public System.Windows.Forms.Label lbEntity;
        public System.Windows.Forms.ComboBox cmbEntity;
        public System.Windows.Forms.GroupBox gbAction;
        public System.Windows.Forms.ComboBox cmbExistingRecord;
        public System.Windows.Forms.RadioButton rbLinkAllToExisting;
        public System.Windows.Forms.RadioButton rbCreateNewPerFile;
        public System.Windows.Forms.RadioButton rbCreateNewForAll;
        public System.Windows.Forms.TextBox tbLog;
        public System.Windows.Forms.ProgressBar progressBar1;
        public System.Windows.Forms.Label lbProcessedFile;
        public System.Windows.Forms.Label lbFilesNotUploaded2;
        public System.Windows.Forms.Label lbFilesUploaded2;
        public System.Windows.Forms.Label lbFilesNotUploaded;
        public System.Windows.Forms.Label lbFilesUploaded;
        public System.Windows.Forms.Label lbFilesTotal2;
        public System.Windows.Forms.Label lbFilesTotal;
        public System.Windows.Forms.Button btnQuit;
        public System.Windows.Forms.Button btnProcess;
        public System.Windows.Forms.GroupBox gbParents;
        public System.Windows.Forms.RadioButton rbLinkAllToNewRevision;
        public System.Windows.Forms.Button btnSettings;
        public System.Windows.Forms.Button btnLog;
        public System.Windows.Forms.ComboBox cmbOrg;
        public System.Windows.Forms.Label lbOrg;
        public System.Windows.Forms.ComboBox cmbProfile;
        public System.Windows.Forms.Label lbServer;
        public System.Windows.Forms.Button btnRemove;
        public System.Windows.Forms.Button btnOCR;

        public string ProgramNameInEnglish = "BRIDEVIK Document Uploader";
        public string ProgramVersion = "";

        /// <summary>
        /// Filled in the constructor as subkey paths under HKEY_CURRENT_USER, with Profiles and
        /// Entities nested under the program's own key.
        /// </summary>
        public string RegistryPathInCurrentUser = "";
        public string RegistryPathForProfiles = "";
        public string RegistryPathForEntities = "";

        public string currentProfileName = "";
        public string newProfileName = "Create New Profile";
        public bool bPerformProfileChange = true;

        public int timeoutbeforecreatingnextrecord = 500;

        /// <summary>
        /// While false, Form1_FormClosing turns a close request into minimising the window, unless
        /// Windows is shutting down.
        /// </summary>
        public bool allowToClose = false;

        /// <summary>
        /// Set as the drag highlight by Form1_DragEnter; of the remaining colours, error_color,
        /// file_color and request_color tint lbProcessedFile by message kind in this file.
        /// </summary>
        public System.Drawing.Color dragenter_color = System.Drawing.Color.Lime;
        public System.Drawing.Color error_color = System.Drawing.Color.Red;
        public System.Drawing.Color file_color = System.Drawing.Color.Green;
        public System.Drawing.Color request_color = System.Drawing.Color.Maroon;
        public System.Drawing.Color requestingrecords_color = System.Drawing.Color.LightBlue;
        public System.Drawing.Color morerecords_color = System.Drawing.Color.Orange;
        public System.Drawing.Color norecords_color = System.Drawing.Color.LightPink;
        public System.Drawing.Color notselectedrecords_color = System.Drawing.Color.LightYellow;
        public System.Drawing.Color selectedrecords_color = System.Drawing.Color.LightGreen;

        /// <summary>
        /// Parallel lists: entry i of each belongs to the same file, so every add and every removal
        /// must touch all three at the same index or later files would get another file's name or
        /// bytes.
        /// </summary>
        public System.Collections.Generic.List<string> a_filenames = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> a_filepaths = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<byte[]> a_filecontent = new System.Collections.Generic.List<byte[]>();

        /// <summary>
        /// Null while no upload runs: btnProcess_Click only starts a run when it is null, and
        /// bgWorker_RunWorkerCompleted disposes it and sets it back to null.
        /// </summary>
        public System.ComponentModel.BackgroundWorker bgWorker = null;
        /// <summary>
        /// True from just before RunWorkerAsync until the completion handler; a false value seen at
        /// completion is treated like a cancellation.
        /// </summary>
        public bool isProcessing = false;

        public bool isConnectedToCRM = false;

        public string AuthenticationMode = "";
        public string UserName = "";
        public string Password = "";
        public string Domain = "";
        public bool SavePassword = false;

        public int authMode = 0;
        public bool IFD = false;
        public bool UseDefaultCredentials = true;
        public bool UseSecureConnection = false;

        public string ServerName = "";

        public int MaxRecords = 0;

        public Microsoft.Xrm.Sdk.Discovery.OrganizationDetail[] OrganizationDetails = null;
        public Microsoft.Xrm.Sdk.Client.DiscoveryServiceProxy DiscoveryServiceProxy = null;
        public Microsoft.Xrm.Sdk.Discovery.IDiscoveryService DiscoveryService = null;
        public string DiscoveryServiceUrl = "";
        public System.ServiceModel.Description.ClientCredentials credentials = null;
        public string crmUrl = "";
        string conn = "";
        string conn_for_log = "";

        public Microsoft.Xrm.Tooling.Connector.CrmServiceClient serviceClient = null;
        public Microsoft.Xrm.Sdk.IOrganizationService service = null;

        public bool isCrmOnline = false;
        public string crmOnlineRegion = "";
        public bool isClientSecret = false;
        public string crmVersionFull = "";
        public string crmVersion = "";

        public string BRIDEVIKCrmOnline_AppId = "00000000-0000-0000-0000-000000000000";
        public string BRIDEVIKCrmOnline_RedirectUri = "app://00000000-0000-0000-0000-000000000000";

        public System.Collections.Generic.List<string[]> a_entities = new System.Collections.Generic.List<string[]>();
        public System.Collections.Generic.List<string[]> a_existingrecords = new System.Collections.Generic.List<string[]>();

        public Microsoft.Xrm.Sdk.Metadata.EntityMetadata[] entities_meta = null;

        public System.Collections.Generic.List<string> a_parentlookups = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string[]> a_parentsettings = new System.Collections.Generic.List<string[]>();
        public System.Collections.Generic.List<System.Collections.Generic.List<string[]>> a_parentrecords = new System.Collections.Generic.List<System.Collections.Generic.List<string[]>>();
        public System.Collections.Generic.List<System.Collections.Generic.List<string[]>> a_parentparents = new System.Collections.Generic.List<System.Collections.Generic.List<string[]>>();
        public System.Collections.Generic.List<int> a_cmbCursorPos = new System.Collections.Generic.List<int>();

        public string bridevik_url = "";
        public string bridevik_token = "";

        public string orgName = "";
        public string userId = "";

        public string entityname = "";
        public string entityid = "";
        public string recordname = "";

        /// <summary>
        /// Start at -1, below any valid combo index, so the first real selection always differs
        /// from the stored one.
        /// </summary>
        public int cmbEntity_index_old = -1;
        public int cmbOrg_index_old = -1;

        public string entity_displayname = "";
        public string entity_primarynameattr = "";

        /// <summary>
        /// Values of 3 and above require cmbExistingRecord to have a selection before an upload
        /// starts; the completion handler sets it to 1 after an OCR upload.
        /// </summary>
        public int selectedAction = 0;
        public int oldAction = 0;

        /// <summary>
        /// Counts Upload presses that actually started a run; only the first one resets the
        /// progress bar, so later runs continue from the earlier percentage.
        /// </summary>
        public int startedCount = 0;
        /// <summary>
        /// Grows by one per added file and never shrinks here, while processedFilesCount grows per
        /// successful upload; their difference is the not-uploaded label.
        /// </summary>
        public int totalFilesCount = 0;
        public int processedFilesCount = 0;
        /// <summary>
        /// Index into the file lists of the next file the worker tries; it is reset to 0 at every
        /// start.
        /// </summary>
        public int processingFileIndex = 0;

        public bool dontprocessradiobuttonchange = false;
        public bool dontprocesscmbparentchange = false;

        public bool isprocessingparentchange = false;

        public Microsoft.Xrm.Sdk.Metadata.EntityMetadata entity_meta = null;

        public BRIDEVIKQueryParams qpExistingRecords = new BRIDEVIKQueryParams(0);
        public System.Collections.Generic.List<BRIDEVIKQueryParams> qpParents = new System.Collections.Generic.List<BRIDEVIKQueryParams>();
        System.Collections.Generic.List<Microsoft.Xrm.Sdk.Entity> esExistingRecords = null;
        System.Collections.Generic.List<System.Collections.Generic.List<Microsoft.Xrm.Sdk.Entity>> esParents = new System.Collections.Generic.List<System.Collections.Generic.List<Microsoft.Xrm.Sdk.Entity>>();
        string fsExistingRecords = "";
        System.Collections.Generic.List<string> fsParents = new System.Collections.Generic.List<string>();
        bool dlExistingRecords = false;
        System.Collections.Generic.List<bool> dlParents = new System.Collections.Generic.List<bool>();
        bool isclosingcombodropdown = false;
        System.Collections.Generic.List<string[]> a_combotext = new System.Collections.Generic.List<string[]>();
        System.Collections.Generic.List<bool> a_morerecords = new System.Collections.Generic.List<bool>();
        System.Collections.Generic.List<object[]> a_queue = new System.Collections.Generic.List<object[]>();

        public string lastProfile = "";
        /// <summary>
        /// -1 means no stored profile to restore; Form1_Shown selects this index when it is above
        /// -1.
        /// </summary>
        public int lastProfileIndex = -1;
        public string lastOrg = "";
        public string lastEntity = "";

        /// <summary>
        /// When true, the worker also trims form3's per-file lists, and the completion handler
        /// clears it and puts selectedAction back to 1.
        /// </summary>
        bool OCRUpload = false;
        public System.Windows.Forms.Button btnHelp;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            // Must run first, since the lines below set properties on controls it creates.
            InitializeComponent();
            //
            this.ActiveControl = cmbProfile;
            //
            this.Height = MinimumSize.Height;
            //
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
            //
            lbFilesTotal2.Text = "0";
            lbFilesUploaded2.Text = "0";
            lbFilesNotUploaded2.Text = "0";
            //
            RegistryPathInCurrentUser = "SOFTWARE\\BRIDEVIK Global\\" + ProgramNameInEnglish;
            RegistryPathForProfiles = RegistryPathInCurrentUser + "\\Profiles";
            RegistryPathForEntities = RegistryPathInCurrentUser + "\\Entities";
            //
            form2 = new Form2(this);
            //
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            ProgramVersion = fvi.FileVersion;
            this.Text = ProgramNameInEnglish + " v." + ProgramVersion;
            //
            a_cmbCursorPos.Add(0);
            a_cmbCursorPos.Add(0);
            a_cmbCursorPos.Add(0);
            a_cmbCursorPos.Add(0);
            a_cmbCursorPos.Add(0);
            //
            qpParents.Add(new BRIDEVIKQueryParams(0));
            qpParents.Add(new BRIDEVIKQueryParams(0));
            qpParents.Add(new BRIDEVIKQueryParams(0));
            qpParents.Add(new BRIDEVIKQueryParams(0));
            //
            esParents.Add(null);
            esParents.Add(null);
            esParents.Add(null);
            esParents.Add(null);
            //
            fsParents.Add("");
            fsParents.Add("");
            fsParents.Add("");
            fsParents.Add("");
            //
            dlParents.Add(false);
            dlParents.Add(false);
            dlParents.Add(false);
            dlParents.Add(false);
            //
            a_combotext.Add(new string[] { "", "" });
            a_combotext.Add(new string[] { "", "" });
            a_combotext.Add(new string[] { "", "" });
            a_combotext.Add(new string[] { "", "" });
            a_combotext.Add(new string[] { "", "" });
            //
            a_morerecords.Add(false);
            a_morerecords.Add(false);
            a_morerecords.Add(false);
            a_morerecords.Add(false);
            a_morerecords.Add(false);
            //
            System.Windows.Forms.Application.Idle += Application_Idle;
        }

        #region Drag&Drop

        /// <summary>
        /// Accepts Explorer file drops (FileDrop) and Outlook item drops (FileGroupDescriptor) as a
        /// copy and refuses anything else; the highlight colour is shown either way.
        /// </summary>
        private void Form1_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            changeColor(dragenter_color);

            if ((e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)) || (e.Data.GetDataPresent("FileGroupDescriptor")))
            {
                e.Effect = System.Windows.Forms.DragDropEffects.Copy;
            }
            else
            {
                e.Effect = System.Windows.Forms.DragDropEffects.None;
            }
        }

        private void Form1_DragLeave(object sender, EventArgs e)
        {
            changeColor(System.Drawing.SystemColors.Control);
        }

        private void Form1_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            // Restores the normal background by reusing the drag-leave handler, since a drop ends
            // the drag without raising DragLeave.
            Form1_DragLeave(sender, null);

            lbProcessedFile.Text = "";
            //
            if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
            {
                string[] contents = (string[])e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop);
                // Sorting makes the files enter the lists, and so upload, in path order.
                System.Array.Sort(contents);
                //
                if (contents.Length > 0)
                {
                    int filecount = 0;
                    //
                    foreach (string file_path in contents)
                    {
                        // Dropped folders are skipped and not counted, so filecount covers only
                        // the paths handed to addFile.
                        if (!((System.IO.File.GetAttributes(file_path)).HasFlag(System.IO.FileAttributes.Directory)))
                        {
                            addFile(file_path);
                            filecount++;
                        }
                    }
                    //
                    if (filecount > 0)
                    {
                        // Singular and plural wording: 1 gives "1 file has been added", 3 gives "3
                        // files have been added".
                        string s = filecount.ToString() + " file" + (filecount > 1 ? "s have" : " has") + " been added";
                        lbProcessedFile.Text = s;
                        lbProcessedFile.ForeColor = request_color;
                        logWrite(s);
                        logWrite("");
                    }
                }
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptor"))
            {
                // Outlook items carry names in FileGroupDescriptor and contents in FileContents;
                // the index-th stream belongs to the index-th name.
                OutlookDataObject dataObject = new OutlookDataObject(e.Data);
                // get the file names
                string[] filenames = (string[])dataObject.GetData("FileGroupDescriptor");
                if (filenames.Length > 0)
                {
                    //get the file contents
                    for (int fileind = 0; fileind < filenames.Length; fileind++)
                    {
                        string filename = filenames[fileind];
                        // The using block disposes each stream once its bytes have been copied
                        // out.
                        using (System.IO.MemoryStream ms = ((System.IO.MemoryStream[])dataObject.GetData("FileContents"))[fileind])
                        {
                            byte[] bffr = new byte[ms.Length];
                            ms.Position = 0; // to avoid EndOfStreamException
                            ms.Read(bffr, 0, bffr.Length);
                            ms.Close();
                            // Passing bytes makes addFile write a temporary copy, because Outlook
                            // items have no file on disk.
                            addFile(filename, bffr);
                        }
                    }
                    //
                    string s = filenames.Length.ToString() + " file" + (filenames.Length > 1 ? "s have" : " has") + " been added from Outloook";
                    lbProcessedFile.Text = s;
                    lbProcessedFile.ForeColor = request_color;
                    logWrite(s);
                    logWrite("");
                }
            }
        }

        /// <summary>
        /// Null bytes make the overload below read the file from disk.
        /// </summary>
        public void addFile(string filepath)
        {
            addFile(filepath, null);
        }

        /// <summary>
        /// FILE ADD
        /// </summary>
        public void addFile(string filepath, byte[] data)
        {
            // Both paths append one entry to each of the three parallel lists and refresh the
            // counters and bar; bytes mean an in-memory item written to the temp folder, while
            // null means an existing file read from its path.
            lbProcessedFile.Text = "";
            //
            if (data != null)
            {
                // Only the file name is kept, placed directly in the user's temp folder.
                string newfilepath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(filepath));
                System.IO.File.WriteAllBytes(newfilepath, data); // we need file in the file system and not in the memory, because we need filepath
                //
                a_filenames.Add(filepath);
                a_filepaths.Add(newfilepath);
                a_filecontent.Add(data);
                // Counted before the percentage below, so the divisor is always at least 1.
                totalFilesCount++;
                lbFilesTotal2.Text = totalFilesCount.ToString();
                lbFilesNotUploaded2.Text = (totalFilesCount - processedFilesCount).ToString();
                //
                int progress = Decimal.ToInt32(Decimal.Round(Convert.ToDecimal(processedFilesCount) / Convert.ToDecimal(totalFilesCount) * 100, 0, MidpointRounding.AwayFromZero));
                progressBar1.Value = progress;
                logWrite("Adding file \"" + filepath + "\" from Outlook");
            }
            else
            {
                // An empty path is ignored without a log line; a path that does not exist is only
                // logged and adds nothing.
                if (filepath != "")
                {
                    if ((System.IO.File.Exists(filepath)))
                    {
                        // Display name without folder, full path, and the contents read now, so
                        // later edits to the file on disk are not uploaded.
                        a_filenames.Add(System.IO.Path.GetFileName(filepath));
                        a_filepaths.Add(filepath);
                        a_filecontent.Add(System.IO.File.ReadAllBytes(filepath));
                        totalFilesCount++;
                        lbFilesTotal2.Text = totalFilesCount.ToString();
                        lbFilesNotUploaded2.Text = (totalFilesCount - processedFilesCount).ToString();
                        //
                        int progress = Decimal.ToInt32(Decimal.Round(Convert.ToDecimal(processedFilesCount) / Convert.ToDecimal(totalFilesCount) * 100, 0, MidpointRounding.AwayFromZero));
                        progressBar1.Value = progress;
                        logWrite("Adding file \"" + filepath + "\"");
                    }
                    else
                    {
                        logWrite("File \"" + filepath + "\" has not been found!");
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Same as the two-argument form with a line break after the text.
        /// </summary>
        public void logWrite(string s)
        {
            logWrite(s, true);
        }

        public void logWrite(string s, bool newline)
        {
            // The upload's worker thread hands its lines to the UI thread: a text box scrolls
            // only on the thread that made it.
            if (tbLog.InvokeRequired)
            {
                tbLog.Invoke((System.Windows.Forms.MethodInvoker)(() => logWrite(s, newline)));
                return;
            }
            tbLog.AppendText(s + (newline ? "\r\n" : ""));
            // Lets the form repaint so log lines appear during long loops that run on the UI
            // thread.
            System.Windows.Forms.Application.DoEvents();
        }

        #region Files processing

        /// <summary>
        /// One addFile call per chosen name; the count message counts every chosen name, including
        /// any that addFile logs as not found.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            if ((openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK))
            {
                if (openFileDialog1.FileNames.Length > 0)
                {
                    foreach (string filename in openFileDialog1.FileNames)
                    {
                        addFile(filename);
                    }
                    //
                    string s = openFileDialog1.FileNames.Length.ToString() + " file" + (openFileDialog1.FileNames.Length > 1 ? "s have" : " has") + " been added";
                    lbProcessedFile.Text = s;
                    lbProcessedFile.ForeColor = request_color;
                    logWrite(s);
                    logWrite("");
                }
            }
        }

        /// <summary>
        /// Closing is cancelled and the window minimised unless allowToClose is set or Windows is
        /// shutting down.
        /// </summary>
        private void Form1_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (!Environment.HasShutdownStarted)
            {
                if (!allowToClose)
                {
                    e.Cancel = true;
                    this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
                }
            }
        }

        /// <summary>
        /// Raised on the UI thread for each ReportProgress call, with a value from 0 to 100.
        /// </summary>
        private void bgWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
        }

        void SetProgress(System.ComponentModel.BackgroundWorker worker, int percentComplete)
        {
            worker.ReportProgress(percentComplete);
        }

        /// <summary>
        /// Runs on the worker thread and retries nothing by itself: each file gets one attempt per
        /// run, and cancellation is checked only between files, so a file already being sent
        /// finishes first.
        /// </summary>
        private void bgWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bool result = true;
            //
            System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;
            //
            System.Windows.Forms.Application.DoEvents();

            // Cleared at the start of each run so no value from an earlier run carries into this
            // one.
            entityid = "";
            recordname = "";

            // Trace with files A, B, C where B fails: A succeeds and is removed, B slides into
            // slot 0, fails and the index moves to 1, C succeeds and is removed, leaving only B
            // and ending the loop since 1 is not below 1.
            while ((a_filenames.Count > 0) && (processingFileIndex < a_filenames.Count))
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                else
                {
                    if (sendFileToCRM())
                    {
                        // A success removes the file at the current index from all three lists
                        // without moving the index, because the next file slides into the same
                        // slot.
                        a_filecontent[processingFileIndex] = null;
                        a_filecontent.RemoveAt(processingFileIndex);
                        a_filenames.RemoveAt(processingFileIndex);
                        a_filepaths.RemoveAt(processingFileIndex);

                        // form3's lists follow the same index order, so they must lose the same
                        // entry or they would fall out of step with the file lists.
                        if (OCRUpload)
                        {
                            form3.RevExisting.RemoveAt(processingFileIndex);
                            form3.DocNos.RemoveAt(processingFileIndex);
                            form3.DocTitles.RemoveAt(processingFileIndex);
                            form3.RevNos.RemoveAt(processingFileIndex);
                            form3.InvDates.RemoveAt(processingFileIndex);
                            form3.InvTotals.RemoveAt(processingFileIndex);
                            form3.PONum.RemoveAt(processingFileIndex);
                            form3.SkipFlags.RemoveAt(processingFileIndex);
                            form3.StatVal.RemoveAt(processingFileIndex);
                            form3.a_customvalues.RemoveAt(processingFileIndex);
                        }

                        processedFilesCount++;
                        //
                        int progress = Decimal.ToInt32(Decimal.Round(Convert.ToDecimal(processedFilesCount) / Convert.ToDecimal(totalFilesCount) * 100, 0, MidpointRounding.AwayFromZero));
                        SetProgress(worker, progress);
                        lbFilesUploaded2.Text = processedFilesCount.ToString();
                        lbFilesNotUploaded2.Text = (totalFilesCount - processedFilesCount).ToString();

                    }
                    else
                    {
                        // A failed file stays in the lists; moving past it lets the loop go on
                        // with the remaining files.
                        processingFileIndex++;
                    }
                }
                System.Windows.Forms.Application.DoEvents();
            }

            // The bar is forced to 100 only when nothing is left, since failed files keep the
            // computed share below it.
            if ((a_filenames.Count == 0))
            {
                SetProgress(worker, 100);
            }

            if ((worker.CancellationPending))
            {
                e.Cancel = true;
            }
            System.Windows.Forms.Application.DoEvents();

            // result is not changed above, so e.Result is true whenever the loop ends without an
            // exception.
            e.Result = result;
        }

        /// <summary>
        /// Sorts the run's end into three cases (exception, stop or cancel, normal end), logs the
        /// outcome, then unlocks the controls that btnProcess_Click disabled.
        /// </summary>
        private void bgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            string s = "";
            bool result = false;
            //
            if (e.Error != null)
            {
                isProcessing = false;
                if (OCRUpload) selectedAction = 1;
                OCRUpload = false;
                Exception ex = e.Error;
                s = ex.Message;
                result = false;
                lbProcessedFile.Text = "ERROR!";
                lbProcessedFile.ForeColor = error_color;
                logWrite("ERROR: " + s);
                logWrite("");
            }
            else if ((e.Cancelled) || (!isProcessing))
            {
                isProcessing = false;
                if (OCRUpload) selectedAction = 1;
                OCRUpload = false;
                logWrite("");
                string t = "Uploading process stopped by user!";
                lbProcessedFile.Text = t;
                lbProcessedFile.ForeColor = request_color;
                logWrite(t);
                logWrite("");
                result = false;
            }
            else
            {
                isProcessing = false;
                if (OCRUpload) selectedAction = 1;
                OCRUpload = false;
                // Only a normal end reads the worker's result, so the summary below is written
                // only in that case.
                result = Convert.ToBoolean(e.Result);
            }

            if (result)
            {
                logWrite("");
                string s2 = "Finished!";
                if (a_filenames.Count == 0)
                {
                    s2 += " All files have been uploaded!";
                    lbProcessedFile.ForeColor = file_color;
                }
                else
                {
                    // Example: 5 added and 3 uploaded gives "But 2 files have not been uploaded.",
                    // while 4 and 3 gives "But 1 file has not been uploaded."
                    s2 += " But " + (totalFilesCount - processedFilesCount).ToString() + " file" + ((totalFilesCount - processedFilesCount) > 1 ? "s have" : " has") + " not been uploaded. Click Upload button to try to upload them again.";
                    lbProcessedFile.ForeColor = error_color;
                }
                lbProcessedFile.Text = s2;
                logWrite("");
                logWrite(s2);
                logWrite("");
            }


            // Every branch above sets isProcessing to false, so this block runs after each run,
            // freeing the worker and re-enabling the same controls btnProcess_Click disabled.
            if (!isProcessing)
            {
                bgWorker.Dispose();
                bgWorker = null;
                btnAdd.Enabled = true;
                this.AllowDrop = true;
                btnRemove.Enabled = true;
                btnOCR.Enabled = true;
                btnSettings.Enabled = true;
                btnLog.Enabled = true;
                btnHelp.Enabled = true;
                btnQuit.Enabled = true;
                cmbOrg.Enabled = true;
                cmbEntity.Enabled = true;
                cmbProfile.Enabled = true;
                rbCreateNewForAll.Enabled = true;
                rbCreateNewPerFile.Enabled = true;
                rbLinkAllToExisting.Enabled = true;
                rbLinkAllToNewRevision.Enabled = true;
                // cmbExistingRecord comes back only when the chosen action needs an existing
                // record.
                if (selectedAction >= 3)
                {
                    cmbExistingRecord.Enabled = true;
                }
                cmbParent1.Enabled = true;
                cmbParent2.Enabled = true;
                cmbParent3.Enabled = true;
                cmbParent4.Enabled = true;
                // Tag "1" puts the button back into Upload mode for the next click.
                btnProcess.Text = "Upload";
                btnProcess.Tag = "1";
                btnProcess.Enabled = true;
            }
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Saves the checked action under the current entityname as "1" per file, "2" new for all,
        /// "3" link to existing or "4" link to new revision; nothing is written when no option is
        /// checked or the Entities key does not exist.
        /// </summary>
        void StoreEntitySetting()
        {
            string val = "";
            //
            if (rbCreateNewPerFile.Checked)
            {
                val = "1";
            }
            else if (rbCreateNewForAll.Checked)
            {
                val = "2";
            }
            else if (rbLinkAllToExisting.Checked)
            {
                val = "3";
            }
            else if (rbLinkAllToNewRevision.Checked)
            {
                val = "4";
            }
            if (val != "")
            {
                // Opened writable, which SetValue needs; OpenSubKey does not create a missing key
                // and returns null instead.
                Microsoft.Win32.RegistryKey regKeyEntities = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPathForEntities, true);
                //
                if ((regKeyEntities != null))
                {
                    regKeyEntities.SetValue(entityname, val);
                    regKeyEntities.Close();
                }
            }
        }

        /// <summary>
        /// Reverse of StoreEntitySetting: a missing key, missing value or any text other than "1"
        /// to "4" leaves the options as they are.
        /// </summary>
        void LoadEntitySetting()
        {
            Microsoft.Win32.RegistryKey regKeyEntities = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPathForEntities);
            //
            if ((regKeyEntities != null))
            {
                string val = (string)regKeyEntities.GetValue(entityname);
                regKeyEntities.Close();
                //
                switch (val)
                {
                    case "1":
                        {
                            rbCreateNewPerFile.Checked = true;
                            break;
                        }

                    case "2":
                        {
                            rbCreateNewForAll.Checked = true;
                            break;
                        }

                    case "3":
                        {
                            rbLinkAllToExisting.Checked = true;
                            break;
                        }

                    case "4":
                        {
                            rbLinkAllToNewRevision.Checked = true;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The button Tag picks the mode: "1" starts an upload, provided no worker exists yet, and
        /// any other value requests a stop.
        /// </summary>
        private void btnProcess_Click(object sender, EventArgs e)
        {
            if (((string)btnProcess.Tag) == "1")
            {
                if (bgWorker == null)
                {

                    // error checking

                    if (a_filenames.Count == 0)
                    {
                        string s = "No files to upload to CRM! Please add some files to the program first!";
                        logWrite(s);
                        logWrite("");
                        lbProcessedFile.Text = s;
                        lbProcessedFile.ForeColor = error_color;
                    }
                    else
                    {
                        // For existing-record actions only the record selection is checked, and
                        // the parent checks are skipped.
                        if (selectedAction >= 3)
                        {
                            if (cmbExistingRecord.SelectedIndex == -1)
                            {
                                string s = "Existing record is not selected!";
                                logWrite(s);
                                logWrite("");
                                lbProcessedFile.Text = s;
                                lbProcessedFile.ForeColor = error_color;
                                return;
                            }
                        }
                        else if (a_parentsettings.Count > 0)
                        {
                            for (int i = 0; i < a_parentsettings.Count; i++)
                            {
                                // IF CHECK MANDATORY

                                if (a_parentsettings[i][0] == "1")
                                {
                                    System.Windows.Forms.Control[] c_combos = this.Controls.Find("cmbParent" + (i + 1).ToString(), true);
                                    if (!(((System.Windows.Forms.ComboBox)c_combos[0]).SelectedIndex > 0))
                                    {
                                        string s = "Please specify mandatory Parent " + (i + 1).ToString() + " (" + a_parentsettings[i][3] + ")";
                                        logWrite(s);
                                        logWrite("");
                                        lbProcessedFile.Text = s;
                                        lbProcessedFile.ForeColor = error_color;
                                        return;
                                    }
                                }
                            }
                        }

                        // Only the first start resets the bar, so a retry run continues from the
                        // previous percentage.
                        if (startedCount == 0)
                        {
                            progressBar1.Value = 0;
                        }
                        startedCount++;
                        //
                        processingFileIndex = 0;
                        //
                        btnProcess.Enabled = false;
                        btnOCR.Enabled = false;
                        btnAdd.Enabled = false;
                        // Files dropped during the upload would change the lists the worker
                        // takes them from.
                        this.AllowDrop = false;
                        btnRemove.Enabled = false;
                        btnSettings.Enabled = false;
                        btnLog.Enabled = false;
                        btnHelp.Enabled = false;
                        btnQuit.Enabled = false;
                        cmbOrg.Enabled = false;
                        cmbEntity.Enabled = false;
                        cmbProfile.Enabled = false;
                        rbCreateNewForAll.Enabled = false;
                        rbCreateNewPerFile.Enabled = false;
                        rbLinkAllToExisting.Enabled = false;
                        rbLinkAllToNewRevision.Enabled = false;
                        cmbExistingRecord.Enabled = false;
                        cmbParent1.Enabled = false;
                        cmbParent2.Enabled = false;
                        cmbParent3.Enabled = false;
                        cmbParent4.Enabled = false;
                        //
                        progressBar1.Visible = true;
                        //
                        string s2 = "Beginning uploading process ... ";
                        logWrite(s2);
                        logWrite("");
                        System.Windows.Forms.Application.DoEvents();
                        //
                        bgWorker = new System.ComponentModel.BackgroundWorker();
                        bgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(bgWorker_DoWork);
                        bgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);
                        bgWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(bgWorker_ProgressChanged);
                        //
                        bgWorker.WorkerReportsProgress = true;
                        bgWorker.WorkerSupportsCancellation = true;               // allows us to set cancel to true 
                        //
                        try
                        {
                            // Mode and button text switch to Stop before the run begins, so the
                            // same button can cancel it.
                            isProcessing = true;
                            //
                            btnProcess.Text = "Stop";
                            btnProcess.Tag = "2";
                            btnProcess.Enabled = true;
                            System.Windows.Forms.Application.DoEvents();
                            bgWorker.RunWorkerAsync();
                        }
                        catch (Exception ex)
                        {
                            string s = ex.Message;
                            lbProcessedFile.Text = "ERROR!";
                            lbProcessedFile.ForeColor = error_color;
                            logWrite("ERROR: " + s);
                            logWrite("");
                        }
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
            }
            else
            {
                // let's stop the process
                if (bgWorker != null)
                {
                    // The button stays disabled until the completion handler resets it;
                    // CancelAsync only raises CancellationPending, which the worker checks before
                    // each file.
                    btnProcess.Enabled = false;
                    logWrite("Stopping uploading process ... ");
                    System.Windows.Forms.Application.DoEvents();
                    bgWorker.CancelAsync();
                    System.Windows.Forms.Application.DoEvents();
                }
            }
        }

        #endregion

        /// <summary>
        /// Used for the drag highlight and for restoring SystemColors.Control afterwards.
        /// </summary>
        void changeColor(System.Drawing.Color newcolor)
        {
            this.BackColor = newcolor;
            splitContainer1.Panel1.BackColor = newcolor;
            tbLog.BackColor = newcolor;
            gbAction.BackColor = newcolor;
        }

        /// <summary>
        /// FILES LOAD AT START
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            // Element 0 is the program's own path, so only elements 1 onward are sorted and added
            // as files.
            string[] contents = System.Environment.GetCommandLineArgs();
            if (contents.Length > 1)
            {
                System.Array.Sort(contents, 1, contents.Length - 1);
            }
            if (contents.Length > 1)
            {
                for (int i = 1; i < contents.Length; i++)
                {
                    addFile(contents[i]);
                }
                //
                string s = (contents.Length - 1).ToString() + " file" + ((contents.Length - 1) > 1 ? "s have" : " has") + " been added";
                lbProcessedFile.Text = s;
                lbProcessedFile.ForeColor = request_color;
                logWrite(s);
                logWrite("");
            }
            //
            if (lastProfileIndex > -1)
            {
                // Restores the profile position recorded in lastProfileIndex.
                cmbProfile.SelectedIndex = lastProfileIndex;
            }
            else
            {
                if (form2.cmbProfile.Items.Count == 1)
                {
                    // if there are no profiles, open Settings for the first time

                    btnSettings_Click(btnSettings, null);
                }
            }
        }


    }
}
