/*
 * Runs the OCR path end to end. Each test draws text lines into PNG files, and may turn one into a
 * PDF with the tesseract command line. It queues them on Form1 and checks what Form3 reads into
 * its grid, or which records the upload writes. Tests that upload start the Session's tools, pick
 * an entity and a project parent, then call OcrUpload. OcrUpload sets a modal hook before pressing
 * OCR, so the handler can edit Form3's grid and press Upload once the dialog opens. Assertions
 * then read the Session's records, the stored files and the log text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader.OCR;
using Xunit;

namespace DocumentUploader.Tests
{
    /// <summary>
    /// Each test owns a Session in a using block, does its UI work inside UI.Run and disposes every
    /// form it starts.
    /// </summary>
    public class OcrTests
    {
        /// <summary>A PNG of the lines, drawn as a scanned page would show them.</summary>
        static string Image(Session session, string name, params string[] lines)
        {
            string path = Path.Combine(session.Folder, name);
            // Height grows with the number of lines: five lines give 120 + 5 * 60 = 420 pixels.
            // The first line is drawn at y = 60 and each later one 60 pixels lower.
            using (Bitmap bitmap = new Bitmap(1400, 120 + lines.Length * 60))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font("DejaVu Sans", 26))
            {
                // A new Bitmap starts fully transparent, so the white fill gives the black text a
                // background to stand on in the saved PNG.
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 40, 60 + i * 60);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>The image as a PDF page, made by tesseract.</summary>
        static string Pdf(string image)
        {
            // ChangeExtension with null drops the extension. Tesseract is given the base name and
            // appends .pdf itself, which is why the returned path adds it back: invoice.png
            // becomes invoice, then invoice.pdf.
            string output = Path.ChangeExtension(image, null);
            // WaitForExit holds the test until tesseract has written the PDF, so addFile never
            // sees a missing or half-written file.
            Process.Start(new ProcessStartInfo("tesseract", "\"" + image + "\" \"" + output + "\" pdf") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            return output + ".pdf";
        }

        /// <summary>
        /// Convert.ToString turns a null cell value into an empty string, which is what the row of
        /// the unreadable file is compared with.
        /// </summary>
        static string Cell(Form3 form3, int row, string column)
        {
            return Convert.ToString(form3.grvFiles.Rows[row].Cells[column].Value);
        }

        [Fact]
        public void Form3_ReadsTheValuesOfAnImageAndAPdf_AndLogsAFileItCannotRead()
        {
            using (Session session = new Session())
            {
                UI.Run(() =>
                {
                    Form1 form = session.Start(false);
                    // The line "Rev 2" has no colon yet still gives revision 2, and the date is
                    // kept as the text 2026-12-01.
                    string png = Image(session, "drawing.png", "Drawing No: D-200", "Title: Ground Floor Plan", "Rev 2", "Date 2026-12-01", "Status: Approved");
                    form.addFile(png);
                    form.addFile(Pdf(Image(session, "invoice.png", "Invoice No: INV-9", "Total: 1250.50", "Purchase Order 4500")));
                    // A text file is no image for tesseract, so its row keeps an empty number and
                    // the failure is logged with the file's full path.
                    form.addFile(session.NewFile("notes.txt", "not an image"));
                    Form3 form3 = new Form3(form);
                    Assert.Equal(new[] { "drawing.png", "D-200", "Ground Floor Plan", "2", "2026-12-01", "Approved" },
                        new[] { "colFile", "colDocNo", "colTitle", "colRevNo", "colDate", "colStatus" }.Select(c => Cell(form3, 0, c)));
                    Assert.Equal(new[] { "INV-9", "1250.50", "4500" }, new[] { "colDocNo", "colTotal", "colPONum" }.Select(c => Cell(form3, 1, c)));
                    Assert.Equal("", Cell(form3, 2, "colDocNo"));
                    // The logged path joins the folder and the file name with a forward slash.
                    Assert.Contains("OCR of file \"" + session.Folder + "/notes.txt\" failed: tesseract", form.tbLog.Text);
                    form3.Dispose();
                    form.Dispose();
                });
            }
        }

        /// <summary>Presses OCR; handler edits Form3, which then closes with Upload.</summary>
        static void OcrUpload(Form1 form, Action<Form3> handler)
        {
            // The hook must be in place before the click, because the OCR button opens Form3 as a
            // modal dialog. It returns false for any window that is not a Form3 and leaves that
            // window alone.
            UI.OnModal(f =>
            {
                Form3 form3 = f as Form3;
                if (form3 == null) return false;
                handler(form3);
                UI.Click(form3.btnUpload);
                return true;
            });
            UI.Click(form.btnOCR);
            // Pumping messages until bgWorker is null again waits out the upload that the Upload
            // button started inside the dialog.
            UI.Pump(() => form.bgWorker == null);
        }

        /// <summary>
        /// Adds a grid column named custom_ plus the field name through the text box and button,
        /// then fills it row by row. It needs no more values than there are rows, since Rows[i]
        /// beyond the grid throws. An empty value leaves the field off that row's record, as the
        /// second drawing shows.
        /// </summary>
        static void CustomField(Form3 form3, string name, params string[] values)
        {
            form3.tbCustomField.Text = name;
            UI.Click(form3.btnAddField);
            for (int i = 0; i < values.Length; i++) form3.grvFiles.Rows[i].Cells["custom_" + name].Value = values[i];
        }

        [Fact]
        public void OcrUpload_Drawing_WritesNumberRevisionTitleDateStatusAndACustomDate()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    // Drawings are linked to an existing parent, so each queued file becomes its
                    // own drawing from the values OCR read.
                    Session.SelectEntity(form, "bridevik_drawing");
                    UI.Type(form.cmbParent1, "harbour bridge");
                    UI.Pick(form.cmbParent1, 1);
                    form.rbLinkAllToExisting.Checked = true;
                    form.addFile(Image(session, "d1.png", "Drawing No: D-200", "Title: Ground Floor Plan", "Revision: 2", "Date: 2026-12-01", "Status: Approved"));
                    form.addFile(Pdf(Image(session, "d2.png", "Drawing No: D-201", "Title: Roof Plan")));
                    OcrUpload(form, form3 =>
                    {
                        // Editing the title cell overrides what OCR read, and the record's name
                        // takes the edited title too.
                        form3.grvFiles.Rows[1].Cells["colTitle"].Value = "Roof Plan Level 3";
                        CustomField(form3, "bridevik_receiveddate", "2026-12-05", "");
                    });
                    Assert.Contains("Finished! All files have been uploaded!", form.tbLog.Text);
                    // The D-20 prefix leaves out drawings that were in the session before the
                    // test, so the two left are in upload order.
                    List<Entity> drawings = session.Records("bridevik_drawing").Where(e => ((string)e["bridevik_number"]).StartsWith("D-20")).ToList();
                    Assert.Equal(new[] { "Ground Floor Plan", "Roof Plan Level 3" }, drawings.Select(e => (string)e["bridevik_name"]));
                    Assert.Equal("2", drawings[0]["bridevik_revision"]);
                    Assert.Equal("Ground Floor Plan", drawings[0]["bridevik_title"]);
                    Assert.Equal(new DateTime(2026, 12, 1), ((DateTime)drawings[0]["bridevik_date"]).ToLocalTime());
                    // The status text Approved is stored as option value 3, not as text.
                    Assert.Equal(3, ((OptionSetValue)drawings[0]["bridevik_status"]).Value);
                    Assert.Equal(new DateTime(2026, 12, 5), ((DateTime)drawings[0]["bridevik_receiveddate"]).ToLocalTime());
                    // The second row was given an empty custom value, so its record has no
                    // received date at all.
                    Assert.False(drawings[1].Contains("bridevik_receiveddate"));

                    // The lists lost each file's entry; a later plain Upload is a normal one.
                    Form3 used = UI.Get<Form3>(form, "form3");
                    // DocNos is empty once the upload has taken each file's entry out.
                    Assert.Empty(used.DocNos);
                    Assert.False(UI.Get<bool>(form, "OCRUpload"));
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void OcrUpload_ScannedInvoice_LinksThePurchaseOrderElseTheSubcontract()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    Session.SelectEntity(form, "bridevik_scannedinvoice");
                    UI.Type(form.cmbParent1, "harbour bridge");
                    UI.Pick(form.cmbParent1, 1);
                    form.addFile(Image(session, "i1.png", "Invoice No: INV-9", "Date: 2026-11-20", "Total: 1250.50", "PO No: 4500"));
                    form.addFile(Image(session, "i2.png", "Invoice No: INV-10", "Total: 80", "PO No: SC-77"));
                    // An empty handler uploads the values exactly as OCR read them.
                    OcrUpload(form, form3 => { });
                    List<Entity> invoices = session.Records("bridevik_scannedinvoice");
                    Assert.Equal(new[] { "INV-9", "INV-10" }, invoices.Select(e => (string)e["bridevik_invoice"]));
                    // The total 1250.50 is stored as a decimal amount, not as text.
                    Assert.Equal(1250.50m, invoices[0]["bridevik_amount"]);
                    Assert.Equal(new DateTime(2026, 11, 20), ((DateTime)invoices[0]["bridevik_invoicedate"]).ToLocalTime());
                    Assert.Equal(session.Records("bridevik_purchaseorder")[0].Id, ((EntityReference)invoices[0]["bridevik_purchaseorderid"]).Id);
                    Assert.False(invoices[1].Contains("bridevik_purchaseorderid"));
                    Assert.Equal(session.Records("bridevik_subcontract")[0].Id, ((EntityReference)invoices[1]["bridevik_subcontractid"]).Id);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void OcrUpload_ManagedDocument_NewOrRevisionOfTheNamedRecord_AndASkippedFile()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    Session.SelectEntity(form, "bridevik_managed_document");
                    UI.Type(form.cmbParent1, "harbour bridge");
                    UI.Pick(form.cmbParent1, 1);
                    form.addFile(Image(session, "m1.png", "Document No: MD-7", "Revision: 5"));
                    form.addFile(Image(session, "m2.png", "Document No: MD-1", "Rev: 4"));
                    form.addFile(Image(session, "m3.png", "Document No: MD-8"));
                    OcrUpload(form, form3 =>
                    {
                        form3.grvFiles.Rows[1].Cells["colRevExisting"].Value = "MD-1 Method Statement";
                        form3.grvFiles.Rows[2].Cells["colSkip"].Value = true;
                    });
                    Assert.Contains("Finished! All files have been uploaded!", form.tbLog.Text);
                    Assert.Contains("Skipping upload of file", form.tbLog.Text);
                    List<Entity> documents = session.Records("bridevik_managed_document");
                    Assert.Equal("5", documents.Single(e => (string)e["bridevik_number"] == "MD-7")["bridevik_revnumber"]);
                    List<Entity> md1 = documents.Where(e => (string)e["bridevik_number"] == "MD-1").ToList();
                    Assert.Equal(new[] { "1", "4" }, md1.Select(e => (string)e["bridevik_revnumber"]));
                    Assert.True((bool)md1[0]["bridevik_finalized"]);
                    Assert.DoesNotContain(documents, e => (string)e["bridevik_number"] == "MD-8");
                    // The file of row 1 is stored under the new revision's id, not under the older
                    // MD-1 record.
                    Assert.True(File.Exists(Path.Combine(session.UploadsFolder, "bridevik_managed_document", md1[1].Id.ToString(), "m2.png")));
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void OcrUpload_SubmittalRevision_CopiesItsOpenPackageItemsWithTheirItems()
        {
            using (Session session = new Session())
            {
                session.StartTools();
                UI.Run(() =>
                {
                    Form1 form = session.Start();
                    Session.SelectEntity(form, "bridevik_submittal");
                    UI.Type(form.cmbParent1, "harbour bridge");
                    UI.Pick(form.cmbParent1, 1);
                    form.addFile(Image(session, "s1.png", "Revision: 2"));
                    OcrUpload(form, form3 => form3.grvFiles.Rows[0].Cells["colRevExisting"].Value = "S-1 Steel Shop Drawings");
                    Assert.Contains("Finished! All files have been uploaded!", form.tbLog.Text);
                    List<Entity> submittals = session.Records("bridevik_submittal");
                    Assert.True((bool)submittals[0]["bridevik_closed"]);
                    Assert.Equal("2", submittals[1]["bridevik_revision"]);
                    List<Entity> items = session.Records("bridevik_submittalitem");
                    Assert.True((bool)items[0]["bridevik_finalized"]);
                    Assert.Equal("2", items[1]["bridevik_revision"]);
                    Entity package = session.Records("bridevik_submittalpackageitem").Last();
                    Assert.Equal(submittals[1].Id, ((EntityReference)package["bridevik_submittalpackageid"]).Id);
                    Assert.Equal(items[1].Id, ((EntityReference)package["bridevik_submittalitemid"]).Id);
                    form.Dispose();
                });
            }
        }
    }
}
