namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    partial class Form1
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lbServer = new System.Windows.Forms.Label();
            this.cmbProfile = new System.Windows.Forms.ComboBox();
            this.lbOrg = new System.Windows.Forms.Label();
            this.cmbOrg = new System.Windows.Forms.ComboBox();
            this.lbEntity = new System.Windows.Forms.Label();
            this.cmbEntity = new System.Windows.Forms.ComboBox();
            this.rbCreateNewPerFile = new System.Windows.Forms.RadioButton();
            this.rbCreateNewForAll = new System.Windows.Forms.RadioButton();
            this.rbLinkAllToExisting = new System.Windows.Forms.RadioButton();
            this.rbLinkAllToNewRevision = new System.Windows.Forms.RadioButton();
            this.cmbExistingRecord = new System.Windows.Forms.ComboBox();
            this.gbAction = new System.Windows.Forms.GroupBox();
            this.lbParent1 = new System.Windows.Forms.Label();
            this.cmbParent1 = new System.Windows.Forms.ComboBox();
            this.lbParent2 = new System.Windows.Forms.Label();
            this.cmbParent2 = new System.Windows.Forms.ComboBox();
            this.lbParent3 = new System.Windows.Forms.Label();
            this.cmbParent3 = new System.Windows.Forms.ComboBox();
            this.lbParent4 = new System.Windows.Forms.Label();
            this.cmbParent4 = new System.Windows.Forms.ComboBox();
            this.gbParents = new System.Windows.Forms.GroupBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lbProcessedFile = new System.Windows.Forms.Label();
            this.btnSettings = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnOCR = new System.Windows.Forms.Button();
            this.btnProcess = new System.Windows.Forms.Button();
            this.btnLog = new System.Windows.Forms.Button();
            this.btnHelp = new System.Windows.Forms.Button();
            this.btnQuit = new System.Windows.Forms.Button();
            this.lbFilesTotal = new System.Windows.Forms.Label();
            this.lbFilesTotal2 = new System.Windows.Forms.Label();
            this.lbFilesUploaded = new System.Windows.Forms.Label();
            this.lbFilesUploaded2 = new System.Windows.Forms.Label();
            this.lbFilesNotUploaded = new System.Windows.Forms.Label();
            this.lbFilesNotUploaded2 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.tbLog = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.gbAction.SuspendLayout();
            this.gbParents.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Multiselect = true;
            this.openFileDialog1.Title = "Add files to upload";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Size = new System.Drawing.Size(624, 370);
            this.splitContainer1.SplitterDistance = 410;
            this.splitContainer1.TabIndex = 0;
            this.splitContainer1.Panel1.Controls.Add(this.lbServer);
            this.splitContainer1.Panel1.Controls.Add(this.cmbProfile);
            this.splitContainer1.Panel1.Controls.Add(this.lbOrg);
            this.splitContainer1.Panel1.Controls.Add(this.cmbOrg);
            this.splitContainer1.Panel1.Controls.Add(this.lbEntity);
            this.splitContainer1.Panel1.Controls.Add(this.cmbEntity);
            this.splitContainer1.Panel1.Controls.Add(this.gbAction);
            this.splitContainer1.Panel1.Controls.Add(this.gbParents);
            this.splitContainer1.Panel1.Controls.Add(this.progressBar1);
            this.splitContainer1.Panel1.Controls.Add(this.lbProcessedFile);
            this.splitContainer1.Panel2.Controls.Add(this.panel1);
            // 
            // panel1
            // 
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(190, 340);
            this.panel1.TabIndex = 37;
            this.panel1.Controls.Add(this.btnSettings);
            this.panel1.Controls.Add(this.btnAdd);
            this.panel1.Controls.Add(this.btnRemove);
            this.panel1.Controls.Add(this.btnOCR);
            this.panel1.Controls.Add(this.btnProcess);
            this.panel1.Controls.Add(this.btnLog);
            this.panel1.Controls.Add(this.btnHelp);
            this.panel1.Controls.Add(this.btnQuit);
            this.panel1.Controls.Add(this.lbFilesTotal);
            this.panel1.Controls.Add(this.lbFilesTotal2);
            this.panel1.Controls.Add(this.lbFilesUploaded);
            this.panel1.Controls.Add(this.lbFilesUploaded2);
            this.panel1.Controls.Add(this.lbFilesNotUploaded);
            this.panel1.Controls.Add(this.lbFilesNotUploaded2);
            // 
            // lbServer
            // 
            this.lbServer.Location = new System.Drawing.Point(8, 12);
            this.lbServer.Name = "lbServer";
            this.lbServer.Size = new System.Drawing.Size(39, 13);
            this.lbServer.TabIndex = 0;
            this.lbServer.Text = "Profile:";
            this.lbServer.AutoSize = true;
            // 
            // cmbProfile
            // 
            this.cmbProfile.Location = new System.Drawing.Point(90, 8);
            this.cmbProfile.Name = "cmbProfile";
            this.cmbProfile.Size = new System.Drawing.Size(300, 21);
            this.cmbProfile.TabIndex = 1;
            this.cmbProfile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProfile.FormattingEnabled = true;
            this.cmbProfile.SelectedIndexChanged += new System.EventHandler(this.cmbProfile_SelectedIndexChanged);
            // 
            // lbOrg
            // 
            this.lbOrg.Location = new System.Drawing.Point(8, 40);
            this.lbOrg.Name = "lbOrg";
            this.lbOrg.Size = new System.Drawing.Size(69, 13);
            this.lbOrg.TabIndex = 2;
            this.lbOrg.Text = "Organization:";
            this.lbOrg.AutoSize = true;
            // 
            // cmbOrg
            // 
            this.cmbOrg.Location = new System.Drawing.Point(90, 36);
            this.cmbOrg.Name = "cmbOrg";
            this.cmbOrg.Size = new System.Drawing.Size(300, 21);
            this.cmbOrg.TabIndex = 3;
            this.cmbOrg.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbOrg.FormattingEnabled = true;
            this.cmbOrg.SelectedIndexChanged += new System.EventHandler(this.cmbOrg_SelectedIndexChanged);
            // 
            // lbEntity
            // 
            this.lbEntity.Location = new System.Drawing.Point(8, 68);
            this.lbEntity.Name = "lbEntity";
            this.lbEntity.Size = new System.Drawing.Size(36, 13);
            this.lbEntity.TabIndex = 4;
            this.lbEntity.Text = "Entity:";
            this.lbEntity.AutoSize = true;
            // 
            // cmbEntity
            // 
            this.cmbEntity.Location = new System.Drawing.Point(90, 64);
            this.cmbEntity.Name = "cmbEntity";
            this.cmbEntity.Size = new System.Drawing.Size(300, 21);
            this.cmbEntity.TabIndex = 5;
            this.cmbEntity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbEntity.FormattingEnabled = true;
            this.cmbEntity.SelectedIndexChanged += new System.EventHandler(this.cmbEntity_SelectedIndexChanged);
            // 
            // rbCreateNewPerFile
            // 
            this.rbCreateNewPerFile.Location = new System.Drawing.Point(10, 16);
            this.rbCreateNewPerFile.Name = "rbCreateNewPerFile";
            this.rbCreateNewPerFile.Size = new System.Drawing.Size(370, 17);
            this.rbCreateNewPerFile.TabIndex = 6;
            this.rbCreateNewPerFile.Text = "Create new record per file";
            this.rbCreateNewPerFile.Tag = "1";
            this.rbCreateNewPerFile.AutoSize = true;
            this.rbCreateNewPerFile.UseVisualStyleBackColor = true;
            this.rbCreateNewPerFile.CheckedChanged += new System.EventHandler(this.rbCreateNewPerFile_CheckedChanged);
            // 
            // rbCreateNewForAll
            // 
            this.rbCreateNewForAll.Location = new System.Drawing.Point(10, 36);
            this.rbCreateNewForAll.Name = "rbCreateNewForAll";
            this.rbCreateNewForAll.Size = new System.Drawing.Size(370, 17);
            this.rbCreateNewForAll.TabIndex = 7;
            this.rbCreateNewForAll.Text = "Create one new record for all files";
            this.rbCreateNewForAll.Tag = "2";
            this.rbCreateNewForAll.AutoSize = true;
            this.rbCreateNewForAll.UseVisualStyleBackColor = true;
            this.rbCreateNewForAll.CheckedChanged += new System.EventHandler(this.rbCreateNewPerFile_CheckedChanged);
            // 
            // rbLinkAllToExisting
            // 
            this.rbLinkAllToExisting.Location = new System.Drawing.Point(10, 56);
            this.rbLinkAllToExisting.Name = "rbLinkAllToExisting";
            this.rbLinkAllToExisting.Size = new System.Drawing.Size(370, 17);
            this.rbLinkAllToExisting.TabIndex = 8;
            this.rbLinkAllToExisting.Text = "Link all files to existing record:";
            this.rbLinkAllToExisting.Tag = "3";
            this.rbLinkAllToExisting.AutoSize = true;
            this.rbLinkAllToExisting.UseVisualStyleBackColor = true;
            this.rbLinkAllToExisting.CheckedChanged += new System.EventHandler(this.rbCreateNewPerFile_CheckedChanged);
            // 
            // rbLinkAllToNewRevision
            // 
            this.rbLinkAllToNewRevision.Location = new System.Drawing.Point(10, 76);
            this.rbLinkAllToNewRevision.Name = "rbLinkAllToNewRevision";
            this.rbLinkAllToNewRevision.Size = new System.Drawing.Size(370, 17);
            this.rbLinkAllToNewRevision.TabIndex = 9;
            this.rbLinkAllToNewRevision.Text = "Link all files to new revision of existing record:";
            this.rbLinkAllToNewRevision.Tag = "4";
            this.rbLinkAllToNewRevision.AutoSize = true;
            this.rbLinkAllToNewRevision.UseVisualStyleBackColor = true;
            this.rbLinkAllToNewRevision.CheckedChanged += new System.EventHandler(this.rbCreateNewPerFile_CheckedChanged);
            // 
            // cmbExistingRecord
            // 
            this.cmbExistingRecord.Location = new System.Drawing.Point(10, 98);
            this.cmbExistingRecord.Name = "cmbExistingRecord";
            this.cmbExistingRecord.Size = new System.Drawing.Size(374, 21);
            this.cmbExistingRecord.TabIndex = 10;
            this.cmbExistingRecord.Tag = "0";
            this.cmbExistingRecord.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbExistingRecord.FormattingEnabled = true;
            this.cmbExistingRecord.TextUpdate += new System.EventHandler(this.cmbExistingRecord_TextUpdate);
            this.cmbExistingRecord.DropDownClosed += new System.EventHandler(this.cmbParent1_DropDownClosed);
            this.cmbExistingRecord.SelectionChangeCommitted += new System.EventHandler(this.cmbExistingRecord_SelectionChangeCommitted);
            this.cmbExistingRecord.TextChanged += new System.EventHandler(this.cmbExistingRecord_TextChanged);
            this.cmbExistingRecord.Leave += new System.EventHandler(this.cmbExistingRecord_Leave);
            // 
            // gbAction
            // 
            this.gbAction.Location = new System.Drawing.Point(8, 88);
            this.gbAction.Name = "gbAction";
            this.gbAction.Size = new System.Drawing.Size(392, 126);
            this.gbAction.TabIndex = 11;
            this.gbAction.Text = "Action:";
            this.gbAction.Controls.Add(this.rbCreateNewPerFile);
            this.gbAction.Controls.Add(this.rbCreateNewForAll);
            this.gbAction.Controls.Add(this.rbLinkAllToExisting);
            this.gbAction.Controls.Add(this.rbLinkAllToNewRevision);
            this.gbAction.Controls.Add(this.cmbExistingRecord);
            this.gbAction.TabStop = false;
            this.gbAction.TabIndexChanged += new System.EventHandler(this.gbAction_TabIndexChanged);
            // 
            // lbParent1
            // 
            this.lbParent1.Location = new System.Drawing.Point(8, 20);
            this.lbParent1.Name = "lbParent1";
            this.lbParent1.Size = new System.Drawing.Size(53, 13);
            this.lbParent1.TabIndex = 12;
            this.lbParent1.Text = "Parent 1";
            this.lbParent1.AutoSize = true;
            this.lbParent1.Visible = false;
            // 
            // cmbParent1
            // 
            this.cmbParent1.Location = new System.Drawing.Point(130, 16);
            this.cmbParent1.Name = "cmbParent1";
            this.cmbParent1.Size = new System.Drawing.Size(254, 21);
            this.cmbParent1.TabIndex = 13;
            this.cmbParent1.Tag = "1";
            this.cmbParent1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbParent1.FormattingEnabled = true;
            this.cmbParent1.TextUpdate += new System.EventHandler(this.cmbExistingRecord_TextUpdate);
            this.cmbParent1.DropDownClosed += new System.EventHandler(this.cmbParent1_DropDownClosed);
            this.cmbParent1.SelectedIndexChanged += new System.EventHandler(this.cmbParent1_SelectedIndexChanged);
            this.cmbParent1.SelectionChangeCommitted += new System.EventHandler(this.cmbParent1_SelectionChangeCommitted);
            this.cmbParent1.DropDown += new System.EventHandler(this.cmbParent1_DropDown);
            this.cmbParent1.Visible = false;
            // 
            // lbParent2
            // 
            this.lbParent2.Location = new System.Drawing.Point(8, 41);
            this.lbParent2.Name = "lbParent2";
            this.lbParent2.Size = new System.Drawing.Size(53, 13);
            this.lbParent2.TabIndex = 14;
            this.lbParent2.Text = "Parent 2";
            this.lbParent2.AutoSize = true;
            this.lbParent2.Visible = false;
            // 
            // cmbParent2
            // 
            this.cmbParent2.Location = new System.Drawing.Point(130, 37);
            this.cmbParent2.Name = "cmbParent2";
            this.cmbParent2.Size = new System.Drawing.Size(254, 21);
            this.cmbParent2.TabIndex = 15;
            this.cmbParent2.Tag = "2";
            this.cmbParent2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbParent2.FormattingEnabled = true;
            this.cmbParent2.TextUpdate += new System.EventHandler(this.cmbExistingRecord_TextUpdate);
            this.cmbParent2.DropDownClosed += new System.EventHandler(this.cmbParent1_DropDownClosed);
            this.cmbParent2.SelectedIndexChanged += new System.EventHandler(this.cmbParent1_SelectedIndexChanged);
            this.cmbParent2.SelectionChangeCommitted += new System.EventHandler(this.cmbParent1_SelectionChangeCommitted);
            this.cmbParent2.DropDown += new System.EventHandler(this.cmbParent1_DropDown);
            this.cmbParent2.Visible = false;
            // 
            // lbParent3
            // 
            this.lbParent3.Location = new System.Drawing.Point(8, 62);
            this.lbParent3.Name = "lbParent3";
            this.lbParent3.Size = new System.Drawing.Size(53, 13);
            this.lbParent3.TabIndex = 16;
            this.lbParent3.Text = "Parent 3";
            this.lbParent3.AutoSize = true;
            this.lbParent3.Visible = false;
            // 
            // cmbParent3
            // 
            this.cmbParent3.Location = new System.Drawing.Point(130, 58);
            this.cmbParent3.Name = "cmbParent3";
            this.cmbParent3.Size = new System.Drawing.Size(254, 21);
            this.cmbParent3.TabIndex = 17;
            this.cmbParent3.Tag = "3";
            this.cmbParent3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbParent3.FormattingEnabled = true;
            this.cmbParent3.TextUpdate += new System.EventHandler(this.cmbExistingRecord_TextUpdate);
            this.cmbParent3.DropDownClosed += new System.EventHandler(this.cmbParent1_DropDownClosed);
            this.cmbParent3.SelectedIndexChanged += new System.EventHandler(this.cmbParent1_SelectedIndexChanged);
            this.cmbParent3.SelectionChangeCommitted += new System.EventHandler(this.cmbParent1_SelectionChangeCommitted);
            this.cmbParent3.DropDown += new System.EventHandler(this.cmbParent1_DropDown);
            this.cmbParent3.Visible = false;
            // 
            // lbParent4
            // 
            this.lbParent4.Location = new System.Drawing.Point(8, 83);
            this.lbParent4.Name = "lbParent4";
            this.lbParent4.Size = new System.Drawing.Size(53, 13);
            this.lbParent4.TabIndex = 18;
            this.lbParent4.Text = "Parent 4";
            this.lbParent4.AutoSize = true;
            this.lbParent4.Visible = false;
            // 
            // cmbParent4
            // 
            this.cmbParent4.Location = new System.Drawing.Point(130, 79);
            this.cmbParent4.Name = "cmbParent4";
            this.cmbParent4.Size = new System.Drawing.Size(254, 21);
            this.cmbParent4.TabIndex = 19;
            this.cmbParent4.Tag = "4";
            this.cmbParent4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbParent4.FormattingEnabled = true;
            this.cmbParent4.TextUpdate += new System.EventHandler(this.cmbExistingRecord_TextUpdate);
            this.cmbParent4.DropDownClosed += new System.EventHandler(this.cmbParent1_DropDownClosed);
            this.cmbParent4.SelectedIndexChanged += new System.EventHandler(this.cmbParent1_SelectedIndexChanged);
            this.cmbParent4.SelectionChangeCommitted += new System.EventHandler(this.cmbParent1_SelectionChangeCommitted);
            this.cmbParent4.DropDown += new System.EventHandler(this.cmbParent1_DropDown);
            this.cmbParent4.Visible = false;
            // 
            // gbParents
            // 
            this.gbParents.Location = new System.Drawing.Point(8, 216);
            this.gbParents.Name = "gbParents";
            this.gbParents.Size = new System.Drawing.Size(392, 100);
            this.gbParents.TabIndex = 20;
            this.gbParents.Text = "Parents:";
            this.gbParents.Controls.Add(this.lbParent1);
            this.gbParents.Controls.Add(this.cmbParent1);
            this.gbParents.Controls.Add(this.lbParent2);
            this.gbParents.Controls.Add(this.cmbParent2);
            this.gbParents.Controls.Add(this.lbParent3);
            this.gbParents.Controls.Add(this.cmbParent3);
            this.gbParents.Controls.Add(this.lbParent4);
            this.gbParents.Controls.Add(this.cmbParent4);
            this.gbParents.TabStop = false;
            this.gbParents.Visible = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(8, 320);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(392, 14);
            this.progressBar1.TabIndex = 21;
            // 
            // lbProcessedFile
            // 
            this.lbProcessedFile.Location = new System.Drawing.Point(8, 338);
            this.lbProcessedFile.Name = "lbProcessedFile";
            this.lbProcessedFile.Size = new System.Drawing.Size(0, 13);
            this.lbProcessedFile.TabIndex = 22;
            this.lbProcessedFile.Text = "";
            this.lbProcessedFile.AutoSize = true;
            this.lbProcessedFile.ForeColor = System.Drawing.Color.Maroon;
            // 
            // btnSettings
            // 
            this.btnSettings.Location = new System.Drawing.Point(8, 8);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new System.Drawing.Size(100, 23);
            this.btnSettings.TabIndex = 23;
            this.btnSettings.Text = "Settings";
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(8, 36);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(100, 23);
            this.btnAdd.TabIndex = 24;
            this.btnAdd.Text = "Add Files";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new System.Drawing.Point(8, 64);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(100, 23);
            this.btnRemove.TabIndex = 25;
            this.btnRemove.Text = "Remove Files";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnOCR
            // 
            this.btnOCR.Location = new System.Drawing.Point(8, 92);
            this.btnOCR.Name = "btnOCR";
            this.btnOCR.Size = new System.Drawing.Size(100, 23);
            this.btnOCR.TabIndex = 26;
            this.btnOCR.Text = "OCR";
            this.btnOCR.UseVisualStyleBackColor = true;
            this.btnOCR.Click += new System.EventHandler(this.btnOCR_Click);
            // 
            // btnProcess
            // 
            this.btnProcess.Location = new System.Drawing.Point(8, 120);
            this.btnProcess.Name = "btnProcess";
            this.btnProcess.Size = new System.Drawing.Size(100, 23);
            this.btnProcess.TabIndex = 27;
            this.btnProcess.Text = "Upload";
            this.btnProcess.Tag = "1";
            this.btnProcess.UseVisualStyleBackColor = true;
            this.btnProcess.Click += new System.EventHandler(this.btnProcess_Click);
            this.btnProcess.Enabled = false;
            // 
            // btnLog
            // 
            this.btnLog.Location = new System.Drawing.Point(8, 148);
            this.btnLog.Name = "btnLog";
            this.btnLog.Size = new System.Drawing.Size(100, 23);
            this.btnLog.TabIndex = 28;
            this.btnLog.Text = "Display Log";
            this.btnLog.Tag = "1";
            this.btnLog.UseVisualStyleBackColor = true;
            this.btnLog.Click += new System.EventHandler(this.btnLog_Click);
            // 
            // btnHelp
            // 
            this.btnHelp.Location = new System.Drawing.Point(8, 176);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new System.Drawing.Size(100, 23);
            this.btnHelp.TabIndex = 29;
            this.btnHelp.Text = "Help";
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // btnQuit
            // 
            this.btnQuit.Location = new System.Drawing.Point(8, 204);
            this.btnQuit.Name = "btnQuit";
            this.btnQuit.Size = new System.Drawing.Size(100, 23);
            this.btnQuit.TabIndex = 30;
            this.btnQuit.Text = "Quit";
            this.btnQuit.UseVisualStyleBackColor = true;
            this.btnQuit.Click += new System.EventHandler(this.btnQuit_Click);
            // 
            // lbFilesTotal
            // 
            this.lbFilesTotal.Location = new System.Drawing.Point(8, 236);
            this.lbFilesTotal.Name = "lbFilesTotal";
            this.lbFilesTotal.Size = new System.Drawing.Size(72, 13);
            this.lbFilesTotal.TabIndex = 31;
            this.lbFilesTotal.Text = "Total:";
            this.lbFilesTotal.AutoSize = true;
            // 
            // lbFilesTotal2
            // 
            this.lbFilesTotal2.Location = new System.Drawing.Point(110, 236);
            this.lbFilesTotal2.Name = "lbFilesTotal2";
            this.lbFilesTotal2.Size = new System.Drawing.Size(13, 13);
            this.lbFilesTotal2.TabIndex = 32;
            this.lbFilesTotal2.Text = "0";
            this.lbFilesTotal2.AutoSize = true;
            // 
            // lbFilesUploaded
            // 
            this.lbFilesUploaded.Location = new System.Drawing.Point(8, 256);
            this.lbFilesUploaded.Name = "lbFilesUploaded";
            this.lbFilesUploaded.Size = new System.Drawing.Size(72, 13);
            this.lbFilesUploaded.TabIndex = 33;
            this.lbFilesUploaded.Text = "Uploaded:";
            this.lbFilesUploaded.AutoSize = true;
            // 
            // lbFilesUploaded2
            // 
            this.lbFilesUploaded2.Location = new System.Drawing.Point(110, 256);
            this.lbFilesUploaded2.Name = "lbFilesUploaded2";
            this.lbFilesUploaded2.Size = new System.Drawing.Size(13, 13);
            this.lbFilesUploaded2.TabIndex = 34;
            this.lbFilesUploaded2.Text = "0";
            this.lbFilesUploaded2.AutoSize = true;
            // 
            // lbFilesNotUploaded
            // 
            this.lbFilesNotUploaded.Location = new System.Drawing.Point(8, 276);
            this.lbFilesNotUploaded.Name = "lbFilesNotUploaded";
            this.lbFilesNotUploaded.Size = new System.Drawing.Size(72, 13);
            this.lbFilesNotUploaded.TabIndex = 35;
            this.lbFilesNotUploaded.Text = "Not uploaded:";
            this.lbFilesNotUploaded.AutoSize = true;
            // 
            // lbFilesNotUploaded2
            // 
            this.lbFilesNotUploaded2.Location = new System.Drawing.Point(110, 276);
            this.lbFilesNotUploaded2.Name = "lbFilesNotUploaded2";
            this.lbFilesNotUploaded2.Size = new System.Drawing.Size(13, 13);
            this.lbFilesNotUploaded2.TabIndex = 36;
            this.lbFilesNotUploaded2.Text = "0";
            this.lbFilesNotUploaded2.AutoSize = true;
            // 
            // tbLog
            // 
            this.tbLog.Location = new System.Drawing.Point(8, 374);
            this.tbLog.Name = "tbLog";
            this.tbLog.Size = new System.Drawing.Size(608, 150);
            this.tbLog.TabIndex = 38;
            this.tbLog.Multiline = true;
            this.tbLog.ReadOnly = true;
            this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbLog.Visible = false;
            this.tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            // 
            // Form1
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 368);
            this.Controls.Add(this.tbLog);
            this.Controls.Add(this.splitContainer1);
            this.MinimumSize = new System.Drawing.Size(640, 407);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BRIDEVIK Document Uploader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
            this.DragLeave += new System.EventHandler(this.Form1_DragLeave);
            this.gbAction.ResumeLayout(false);
            this.gbAction.PerformLayout();
            this.gbParents.ResumeLayout(false);
            this.gbParents.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
