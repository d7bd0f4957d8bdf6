/*
 * Builds a review grid with one row per queued file and fills each row by OCR in the constructor,
 * so the dialog appears only after every file has passed through the external programs. ReadText
 * turns a file into text through RunProgram (pdftoppm for a PDF's first page, then tesseract), and
 * ReadValues picks labelled values out of that text into the columns listed in a_labels. The
 * constructor counts Form1's a_filenames but reads a_filepaths at the same index, so the two lists
 * must match in length and order. The public lists are filled only by Upload, so a caller reads
 * them after the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader.OCR
{
    /// <summary>
    /// OCR dialog: a row per queued file, in queue order, with the document values read from the
    /// file by OCR, to check and edit before an OCR upload. Upload copies the rows into the lists
    /// that Form1 reads for each file (same index as a_filenames) and closes with OK.
    /// </summary>
    public class Form3 : System.Windows.Forms.Form
    {
        Form1 _MainForm;

        /// <summary>
        /// Every list but a_customnames is cleared and refilled by btnUpload_Click with one entry
        /// per grid row, in row order; until the first Upload they are empty.
        /// </summary>
        public List<string> RevExisting = new List<string>();
        public List<string> DocNos = new List<string>();
        public List<string> DocTitles = new List<string>();
        public List<string> RevNos = new List<string>();
        public List<string> InvDates = new List<string>();
        public List<string> InvTotals = new List<string>();
        public List<string> PONum = new List<string>();
        public List<string> SkipFlags = new List<string>();
        public List<string> StatVal = new List<string>();
        /// <summary>
        /// Header texts of the custom columns in grid order; each inner list of a_customvalues
        /// holds one row's values in this same order.
        /// </summary>
        public List<string> a_customnames = new List<string>();
        public List<List<string>> a_customvalues = new List<List<string>>();

        public DataGridView grvFiles;
        public Label lbCustomField;
        public TextBox tbCustomField;
        public Button btnAddField;
        public Button btnUpload;
        public Button btnCancel;

        // The grid columns that the OCR values fill, with the labels a text line may start with.
        // A longer label comes before a shorter one it begins with (Revision before Rev).
        static readonly string[][] a_labels = new string[][]
        {
            new string[] { "colDocNo", "Document No", "Drawing No", "Invoice No" },
            new string[] { "colTitle", "Title" },
            new string[] { "colRevNo", "Revision", "Rev" },
            new string[] { "colDate", "Date" },
            new string[] { "colTotal", "Total" },
            new string[] { "colPONum", "PO No", "Purchase Order" },
            new string[] { "colStatus", "Status" }
        };

        private System.ComponentModel.IContainer components = null;

        public Form3(Form1 form)
        {
            InitializeComponent();
            _MainForm = form;

            for (int i = 0; i < _MainForm.a_filenames.Count; i++)
            {
                int row = grvFiles.Rows.Add();
                grvFiles.Rows[row].Cells["colFile"].Value = _MainForm.a_filenames[i];
                // A file whose OCR failed gives "", so ReadValues finds nothing and the row shows
                // only its file name.
                Dictionary<string, string> values = ReadValues(ReadText(_MainForm.a_filepaths[i]));
                foreach (KeyValuePair<string, string> v in values)
                {
                    grvFiles.Rows[row].Cells[v.Key].Value = v.Value;
                }
            }
        }

        /// <summary>
        /// The text of a file read by tesseract: an image as it is, a PDF's first page turned into
        /// an image by pdftoppm first. A file that cannot be read is logged and gives "".
        /// </summary>
        public string ReadText(string filepath)
        {
            // A unique base name without an extension: pdftoppm with -png and -singlefile writes
            // the base name plus ".png", which is why both the image path and the cleanup add
            // ".png".
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                string image = filepath;
                if (Path.GetExtension(filepath).ToLower() == ".pdf")
                {
                    // -r 300 renders at 300 dpi, and -f 1 -l 1 limits the output to page 1, so
                    // text on later PDF pages is never read.
                    RunProgram("pdftoppm", "-png -r 300 -f 1 -l 1 -singlefile \"" + filepath + "\" \"" + tmp + "\"");
                    image = tmp + ".png";
                }
                // The output base "stdout" makes tesseract print the recognised text instead of
                // writing a file, and RunProgram returns that output.
                return RunProgram("tesseract", "\"" + image + "\" stdout");
            }
            catch (Exception ex)
            {
                _MainForm.logWrite("OCR of file \"" + filepath + "\" failed: " + ex.Message);
                return "";
            }
            finally
            {
                if (File.Exists(tmp + ".png")) File.Delete(tmp + ".png");
            }
        }

        static string RunProgram(string program, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained in the background while standard output is read to the
                // end, so a program that fills one pipe cannot stall waiting on the other.
                System.Threading.Tasks.Task<string> error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new Exception(program + ": " + error.Result.Trim());
                }
                return output;
            }
        }

        /// <summary>
        /// Takes each value from the first text line that starts with one of its labels, case
        /// ignored, a ':' after the label optional. For example "Drawing No: D-101" gives
        /// colDocNo "D-101".
        /// </summary>
        public static Dictionary<string, string> ReadValues(string text)
        {
            // The first match per column wins: once a key is set, the loop guard skips that column
            // on every later line, and within a line the labels are tried in array order.
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                foreach (string[] labels in a_labels)
                {
                    for (int i = 1; i < labels.Length && !values.ContainsKey(labels[0]); i++)
                    {
                        // Regex.Escape turns a space into a backslash and a space, which is
                        // replaced by \s+ so that "PO No" also matches "PO   No". The label must
                        // be followed by an optional colon, whitespace or the line end, so "Rev"
                        // does not match "Review"; group 2 is the rest of the line. Example: "Rev:
                        // B" fails "Revision", matches "Rev" and gives "B".
                        string pattern = "^\\s*" + Regex.Escape(labels[i]).Replace("\\ ", "\\s+") + "(\\s*:|\\s|$)(.*)$";
                        Match m = Regex.Match(line.TrimEnd('\r'), pattern, RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            // A label with nothing after it, such as "Title:", stores an empty
                            // string and still claims the column, so a later "Title" line is
                            // ignored.
                            values[labels[0]] = m.Groups[2].Value.Trim();
                        }
                    }
                }
            }
            return values;
        }

        private void btnAddField_Click(object sender, EventArgs e)
        {
            // The trimmed, lower-cased name becomes the header text and, with the "custom_"
            // prefix, the column name; an empty or already present name adds nothing, and the box
            // is cleared either way.
            string name = tbCustomField.Text.Trim().ToLower();
            if (name != "" && !grvFiles.Columns.Contains("custom_" + name))
            {
                grvFiles.Columns.Add("custom_" + name, name);
            }
            tbCustomField.Text = "";
        }

        private void btnUpload_Click(object sender, EventArgs e)
        {
            // Commits a cell still being edited; without this the value typed last would not yet
            // be in the cell and would be missed.
            grvFiles.EndEdit();
            RevExisting.Clear();
            DocNos.Clear();
            DocTitles.Clear();
            RevNos.Clear();
            InvDates.Clear();
            InvTotals.Clear();
            PONum.Clear();
            SkipFlags.Clear();
            StatVal.Clear();
            a_customnames.Clear();
            a_customvalues.Clear();
            foreach (DataGridViewColumn col in grvFiles.Columns)
            {
                if (col.Name.StartsWith("custom_")) a_customnames.Add(col.HeaderText);
            }
            foreach (DataGridViewRow row in grvFiles.Rows)
            {
                RevExisting.Add(CellText(row, "colRevExisting"));
                DocNos.Add(CellText(row, "colDocNo"));
                DocTitles.Add(CellText(row, "colTitle"));
                RevNos.Add(CellText(row, "colRevNo"));
                InvDates.Add(CellText(row, "colDate"));
                InvTotals.Add(CellText(row, "colTotal"));
                PONum.Add(CellText(row, "colPONum"));
                StatVal.Add(CellText(row, "colStatus"));
                // An unticked cell that was never touched holds null, which Convert.ToBoolean
                // gives as false.
                SkipFlags.Add(Convert.ToBoolean(row.Cells["colSkip"].Value) ? "1" : "");
                List<string> customvalues = new List<string>();
                foreach (string name in a_customnames)
                {
                    customvalues.Add(CellText(row, "custom_" + name));
                }
                a_customvalues.Add(customvalues);
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        static string CellText(DataGridViewRow row, string column)
        {
            object value = row.Cells[column].Value;
            return value == null ? "" : value.ToString().Trim();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column names added here are the keys that the constructor, ReadValues and Upload
        /// look up. AllowUserToAddRows is false, so the grid has no blank new row for Upload to
        /// count as a file.
        /// </summary>
        private void InitializeComponent()
        {
            this.grvFiles = new System.Windows.Forms.DataGridView();
            this.lbCustomField = new System.Windows.Forms.Label();
            this.tbCustomField = new System.Windows.Forms.TextBox();
            this.btnAddField = new System.Windows.Forms.Button();
            this.btnUpload = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.grvFiles)).BeginInit();
            this.SuspendLayout();
            // 
            // grvFiles
            // 
            this.grvFiles.AllowUserToAddRows = false;
            this.grvFiles.AllowUserToDeleteRows = false;
            this.grvFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grvFiles.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grvFiles.Columns.Add("colFile", "File");
            this.grvFiles.Columns.Add("colRevExisting", "Revise existing");
            this.grvFiles.Columns.Add("colDocNo", "Document no");
            this.grvFiles.Columns.Add("colTitle", "Title");
            this.grvFiles.Columns.Add("colRevNo", "Revision");
            this.grvFiles.Columns.Add("colDate", "Date");
            this.grvFiles.Columns.Add("colTotal", "Total");
            this.grvFiles.Columns.Add("colPONum", "PO no");
            this.grvFiles.Columns.Add("colStatus", "Status");
            this.grvFiles.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn() { Name = "colSkip", HeaderText = "Skip" });
            this.grvFiles.Columns["colFile"].ReadOnly = true;
            this.grvFiles.Location = new System.Drawing.Point(8, 8);
            this.grvFiles.Name = "grvFiles";
            this.grvFiles.RowHeadersVisible = false;
            this.grvFiles.Size = new System.Drawing.Size(780, 320);
            this.grvFiles.TabIndex = 0;
            // 
            // lbCustomField
            // 
            this.lbCustomField.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lbCustomField.AutoSize = true;
            this.lbCustomField.Location = new System.Drawing.Point(8, 341);
            this.lbCustomField.Name = "lbCustomField";
            this.lbCustomField.Size = new System.Drawing.Size(120, 13);
            this.lbCustomField.TabIndex = 1;
            this.lbCustomField.Text = "Custom field (logical name):";
            // 
            // tbCustomField
            // 
            this.tbCustomField.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.tbCustomField.Location = new System.Drawing.Point(150, 338);
            this.tbCustomField.Name = "tbCustomField";
            this.tbCustomField.Size = new System.Drawing.Size(200, 20);
            this.tbCustomField.TabIndex = 2;
            // 
            // btnAddField
            // 
            this.btnAddField.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnAddField.Location = new System.Drawing.Point(356, 336);
            this.btnAddField.Name = "btnAddField";
            this.btnAddField.Size = new System.Drawing.Size(75, 23);
            this.btnAddField.TabIndex = 3;
            this.btnAddField.Text = "Add Field";
            this.btnAddField.UseVisualStyleBackColor = true;
            this.btnAddField.Click += new System.EventHandler(this.btnAddField_Click);
            // 
            // btnUpload
            // 
            this.btnUpload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUpload.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnUpload.ForeColor = System.Drawing.Color.Maroon;
            this.btnUpload.Location = new System.Drawing.Point(632, 336);
            this.btnUpload.Name = "btnUpload";
            this.btnUpload.Size = new System.Drawing.Size(75, 23);
            this.btnUpload.TabIndex = 4;
            this.btnUpload.Text = "Upload";
            this.btnUpload.UseVisualStyleBackColor = true;
            this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(713, 336);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // Form3
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(797, 367);
            this.Controls.Add(this.grvFiles);
            this.Controls.Add(this.lbCustomField);
            this.Controls.Add(this.tbCustomField);
            this.Controls.Add(this.btnAddField);
            this.Controls.Add(this.btnUpload);
            this.Controls.Add(this.btnCancel);
            this.MinimizeBox = false;
            this.Name = "Form3";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "OCR";
            ((System.ComponentModel.ISupportInitialize)(this.grvFiles)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
