using System;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk.Metadata;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader.OCR;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// GetFilteredRecords rebuilds the combo's items, which clears the text the user typed. With
        /// nothing selected the typed text (a_combotext[tag][0]) is put back with the caret where
        /// the user left it, and the active combo drops its list down when it has records, unless
        /// its list is being closed.
        /// </summary>
        private void RefreshComboBox(object sender, bool thiscomboboxisactive)
        {
            ComboBox cmb = (ComboBox)sender;
            int tag = int.Parse(cmb.Tag.ToString());
            int selidx = cmb.SelectedIndex;
            if (thiscomboboxisactive && !isclosingcombodropdown && cmb.Items.Count > 0)
            {
                cmb.DroppedDown = true;
            }
            if (selidx == -1)
            {
                // Dropping the list down selects the first item that begins with the text, so the
                // selection is cleared again before the typed text is put back.
                cmb.SelectedIndex = -1;
                cmb.Text = a_combotext[tag][0];
                cmb.SelectionStart = Math.Min(a_cmbCursorPos[tag], cmb.Text.Length);
                cmb.SelectionLength = 0;
            }
        }

        /// <summary>
        /// The value of the option of a picklist attribute whose label equals text, case ignored;
        /// -1 when there is none.
        /// </summary>
        public int GetOptionsSetValueByText(string entity, string attribute, string text)
        {
            EnumAttributeMetadata attr_meta = BRIDEVIKCommonTools.GetAttributeMetadata(service, entity, attribute) as EnumAttributeMetadata;
            if (attr_meta != null)
            {
                foreach (OptionMetadata option in attr_meta.OptionSet.Options)
                {
                    if (String.Compare(BRIDEVIKCommonTools.GetCrmLabel(option), text.Trim(), true) == 0)
                    {
                        return option.Value.Value;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Opens Form3 for the queued files. When it is closed with its Upload button, the files
        /// are uploaded as btnProcess_Click does, each with its own action and values from Form3.
        /// </summary>
        private void btnOCR_Click(object sender, EventArgs e)
        {
            string s = "";
            if (a_filenames.Count == 0)
            {
                s = "No files to upload to CRM! Please add some files to the program first!";
            }
            else if (entityname == "")
            {
                s = "Please select a required entity";
            }
            if (s != "")
            {
                logWrite(s);
                logWrite("");
                lbProcessedFile.Text = s;
                lbProcessedFile.ForeColor = error_color;
                return;
            }
            form3 = new Form3(this);
            if (form3.ShowDialog(this) == DialogResult.OK)
            {
                OCRUpload = true;
                selectedAction = 1;
                btnProcess_Click(btnProcess, null);
                // A check of btnProcess_Click stopped the upload before it began.
                if (bgWorker == null) OCRUpload = false;
            }
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            MessageBox.Show(ProgramNameInEnglish + " v." + ProgramVersion + Environment.NewLine + Environment.NewLine
                + "1. Click Settings, enter the CRM server and your credentials, and click Connect." + Environment.NewLine
                + "2. Select the organization." + Environment.NewLine
                + "3. Select the entity the files are uploaded to." + Environment.NewLine
                + "4. Select the action, and the parents or the existing record it asks for." + Environment.NewLine
                + "5. Add files (Add Files, or drop them on this window)." + Environment.NewLine
                + "6. Click Upload (or OCR to read each file's values first).",
                "Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
