/*
 * Uploads one file of the batch, picked by processingFileIndex, into the CRM. It first settles
 * which record the file belongs to, then posts the file's bytes to an upload page on the BRIDEVIK
 * server and reads back an XML result. selectedAction sets the record: 1 creates a record for each
 * file, 2 creates one record for the first file and then moves to 3, 3 links to the record chosen
 * in cmbExistingRecord, and 4 copies an existing record through CopyDocument as a revision. In OCR
 * mode, form3's per-file values choose the action, may skip the file and fill fields of the new
 * record. Created records are read back and added to a_existingrecords and cmbExistingRecord, so
 * later files in the batch can link to them.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.IO;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.VisualBasic;
using System.Xml.Schema;
using System.Xml;
using System.Web;
using Microsoft.Crm.Sdk.Messages;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader.OCR;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns true when the server replies with success="1" or when an OCR skip flag sets the
        /// file aside, and false otherwise. Every exception inside is caught and becomes the logged
        /// error, so the caller only sees the bool. The method reads and writes form fields shared
        /// across the batch (selectedAction, entityid, recordname, the combo box), so files must be
        /// processed in order, one call per index.
        /// </summary>
        private bool sendFileToCRM()
        {
            // flag becomes true in only two places: a success reply, or a skipped OCR file.
            bool flag = false;
            string err = "";
            string lb = "Uploading file \"" + a_filenames[processingFileIndex] + "\"";
            lbProcessedFile.Text = lb;
            lbProcessedFile.ForeColor = file_color;
            // Lets the form repaint the status label before the rest of the method blocks the
            // thread with CRM and HTTP calls.
            System.Windows.Forms.Application.DoEvents();
            logWrite(lb, false);
            try
            {
                bool skipfilecreation = false;
                if (OCRUpload == true)
                {
                    // In OCR mode the action is reset for every file. Switching to 3 later in this
                    // method therefore lasts only until the next OCR file, which starts again from
                    // 1 or 4.
                    selectedAction = 1;
                    string revexisting = form3.RevExisting[processingFileIndex];
                    if (revexisting != "")
                    {
                        selectedAction = 4;
                    }

                    // Only the exact string "1" skips the file. Any other value, including "",
                    // lets it upload.
                    if (form3.SkipFlags[processingFileIndex] == "1")
                        skipfilecreation = true;
                }

                if (skipfilecreation == false)
                {
                    // Action 3 links the file to the record picked in cmbExistingRecord.
                    // recordname keeps its previous value when no row of a_existingrecords has
                    // that id at index 1.
                    if (selectedAction == 3)
                    {
                        // The combo item's Value holds the record id as a string.
                        // a_existingrecords rows hold that id at index 1 and the display name at
                        // index 2.
                        entityid = ((ComboBoxItem)this.cmbExistingRecord.SelectedItem).Value.ToString();
                        foreach (string[] ss in a_existingrecords)
                        {
                            if (ss[1] == entityid)
                            {
                                recordname = ss[2];
                                break;
                            }
                        }
                        logWrite(" to existing " + entityname + " " + recordname + " ... ", false);
                    }
                    else
                    {
                        // Action 4 makes a new record by copying another one. fromentity names the
                        // source: a non-finalized match by name and parents in OCR mode, or the
                        // combo box selection otherwise.
                        if (selectedAction == 4)
                        {
                            logWrite(" to new " + entityname + " ... ", false);
                            string fromentity = "";
                            if (OCRUpload == true)
                            {
                                string revexisting = form3.RevExisting[processingFileIndex];
                                lb = " Revising existing record " + revexisting + " ... ";
                                logWrite(lb, false);

                                // The revision lookup matches bridevik_name plus every parent whose
                                // combo box has a real selection. Index 0 is treated as "no
                                // parent", so only SelectedIndex > 0 adds a filter.
                                List<string[]> filter = new List<string[]>();
                                filter.Add(new string[2] { "bridevik_name", revexisting });
                                if (a_parentsettings.Count > 0)
                                {

                                    for (int i = 0; i < a_parentsettings.Count; i++)
                                    {
                                        // This relies on controls named cmbParent1..cmbParentN
                                        // existing, one for each a_parentsettings entry in the
                                        // same order. If one is missing, cmbParentN[0] throws and
                                        // the file fails.
                                        Control[] cmbParentN = Controls.Find("cmbParent" + (i + 1).ToString(), true);
                                        // The same cmbParentN convention is used when building a
                                        // new record below, so both paths filter or link by the
                                        // same parents.
                                        if (((ComboBox)cmbParentN[0]).SelectedIndex > 0)
                                        {
                                            // a_parentsettings[i][1] is used as the lookup
                                            // attribute name, both here and when the record is
                                            // read back.
                                            filter.Add(new string[2] { a_parentsettings[i][1], ((ComboBoxItem)((ComboBox)cmbParentN[0]).SelectedItem).Value.ToString() });
                                        }
                                    }
                                }

                                // The results are sorted by bridevik_name and then by createdon. The
                                // loop below takes the first one that is not finalized.
                                List<Entity> elist = BRIDEVIKCommonTools.GetEntities(service, entityname, filter.ToArray(), new string[2] { "bridevik_name", "bridevik_finalized" }, new string[2][] { new string[2] { "bridevik_name", "1" }, new string[2] { "createdon", "1" } }, 0);

                                if (elist.Count > 0)
                                {
                                    foreach (Entity e in elist)
                                    {
                                        // Records without bridevik_finalized, or with it set to
                                        // true, are skipped. If every match is finalized,
                                        // fromentity stays "" and is still passed to CopyDocument.
                                        if (e.Contains("bridevik_finalized") == true)
                                        {
                                            if ((bool)e["bridevik_finalized"] == false)
                                            {
                                                fromentity = e.Id.ToString();
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Only filter pairs with a non-empty value are written into
                                    // the log message. For example, a filter of
                                    // {bridevik_name,"D-12"} plus an unselected parent logs
                                    // "bridevik_name D-12 ".
                                    string a = "";
                                    foreach (string[] ff in filter)
                                    {
                                        if (ff[1] != null)
                                        {
                                            if (ff[1] != "")
                                            {
                                                a += ff[0] + " " + ff[1] + " ";
                                            }
                                        }
                                    }
                                    logWrite("Cannot find the existing record to revise."
                                        + "  Filter details " + a, true);
                                }

                            }
                            else
                            {
                                // Outside OCR mode the record currently chosen in
                                // cmbExistingRecord is the source of the copy.
                                fromentity = ((ComboBoxItem)this.cmbExistingRecord.SelectedItem).Value.ToString();
                            }


                            // CopyDocument gets entityid by ref and is expected to leave the new
                            // record's id in it. If it leaves "", the read-back is skipped and the
                            // upload later fails with the "entityid is empty" error.
                            CopyDocument(entityname, fromentity, ref entityid);

                            // Waits timeoutbeforecreatingnextrecord before reading the copy back.
                            // Thread.Sleep blocks the calling thread for that time.
                            System.Threading.Thread.Sleep(timeoutbeforecreatingnextrecord);

                            // recordname is cleared so a failed read-back logs an empty name
                            // instead of the previous file's name.
                            recordname = "";
                            if (entityid != "")
                            {
                                // The columns read back are the primary name, createdon, and each
                                // parent lookup attribute, in a_parentsettings order. That order
                                // sets the trailing fields of the newentityfields row.
                                List<string> columnset1 = new List<string>();
                                columnset1.Add(entity_primarynameattr);
                                columnset1.Add("createdon");
                                if (a_parentsettings.Count > 0)
                                {
                                    for (int i = 0; i < a_parentsettings.Count; i++)
                                    {
                                        columnset1.Add(a_parentsettings[i][1]);
                                    }
                                }

                                Entity newentity = BRIDEVIKCommonTools.GetEntityById(service, entityname, entityid, columnset1.ToArray());
                                if (newentity != null)
                                {
                                    // createdon is converted from the server's UTC value to local
                                    // time, formatted with the general "G" pattern, and used only
                                    // for the fallback name.
                                    DateTime dt = (DateTime)(newentity["createdon"]);
                                    dt = dt.ToLocalTime();
                                    string dts = dt.ToString("G");

                                    if (newentity.Contains(entity_primarynameattr) == true)
                                    {
                                        if (newentity[entity_primarynameattr] != null)
                                        {
                                            recordname = newentity[entity_primarynameattr].ToString().Trim();
                                        }
                                    }
                                    // A blank name or the literal "()" falls back to the id and
                                    // creation time. For example, id "ab12" gives "Id={AB12}
                                    // created on " followed by the local time in G format.
                                    if (recordname == "" || recordname == "()")
                                    {
                                        recordname = "Id={" + entityid.ToUpper() + "} created on " + dts;
                                    }

                                    // The row layout is entity name, id, display name, then one
                                    // parent id per a_parentsettings entry ("" when unset). It
                                    // matches the index 1 and index 2 lookups used by action 3.
                                    List<string> newentityfields = new List<string>();
                                    newentityfields.Add(entityname);
                                    newentityfields.Add(entityid);
                                    newentityfields.Add(recordname);
                                    if (a_parentsettings.Count > 0)
                                    {
                                        for (int i = 0; i < a_parentsettings.Count; i++)
                                        {
                                            string val = "";
                                            if (newentity.Contains(a_parentsettings[i][1]) == true)
                                            {
                                                if (newentity[a_parentsettings[i][1]] != null)
                                                {
                                                    val = ((EntityReference)(newentity[a_parentsettings[i][1]])).Id.ToString();
                                                }
                                            }
                                            newentityfields.Add(val);
                                        }
                                    }

                                    // The flag stays raised only while the combo box and radio
                                    // button are changed from code, and is lowered right after.
                                    dontprocessradiobuttonchange = true;
                                    if (OCRUpload == false)
                                    {
                                        // The copy is added to the combo box and selected, as
                                        // action 2 does with its new record.
                                        this.a_existingrecords.Add(newentityfields.ToArray());
                                        this.cmbExistingRecord.Items.Add(new ComboBoxItem(recordname, entityid));
                                        this.cmbExistingRecord.SelectedIndex = this.cmbExistingRecord.Items.Count - 1;
                                        this.rbLinkAllToExisting.Checked = true;
                                    }
                                    // After a copy, later non-OCR files link to the new revision
                                    // as action 3 instead of making another copy.
                                    this.selectedAction = 3;
                                    this.oldAction = 3;
                                    dontprocessradiobuttonchange = false;
                                }
                            }

                            logWrite(" " + recordname + " ... ", false);
                        }
                        else
                        {
                            logWrite(" to new " + entityname + " ... ", false);
                            // Action 1 clears entityid so a new record is created for every file.
                            // Action 2 keeps entityid, so only its first file, when entityid is
                            // still "", creates a record.
                            if (selectedAction == 1)
                            {
                                entityid = "";
                                recordname = "";
                            }

                            if (entityid == "")
                            {
                                Entity e1 = new Entity(entityname);
                                DateTime dt = DateTime.Now;
                                dt = dt.ToLocalTime();
                                string dts = dt.ToString("G");
                                // Action 1 names the record after the file, e.g. File "a.pdf".
                                // Action 2 uses "Files uploaded on " plus the current time in G
                                // format. In OCR mode, a non-empty document title on a non-invoice
                                // entity replaces this name later.
                                e1[entity_primarynameattr] = (selectedAction == 1)
                                        ? "File \"" + a_filenames[processingFileIndex] + "\""
                                        : "Files uploaded on " + dts;
                                if (a_parentsettings.Count > 0)
                                {
                                    for (int i=0;i<a_parentsettings.Count;i++)
                                    {
                                        Control[] cmbParentN = Controls.Find("cmbParent" + (i + 1).ToString(), true);
                                        if (((ComboBox)cmbParentN[0]).SelectedIndex > 0)
                                        {
                                            // a_parentsettings[i][2] is the target entity logical
                                            // name of the lookup. The combo value must parse as a
                                            // Guid, or the constructor throws and the file fails.
                                            e1[a_parentsettings[i][1]] = new EntityReference(a_parentsettings[i][2], new Guid(((ComboBoxItem)((ComboBox)cmbParentN[0]).SelectedItem).Value.ToString()));
                                        }
                                    }
                                }

                                if (OCRUpload == true)
                                {
                                    // All form3 lists are indexed by processingFileIndex, so they
                                    // must hold one entry per file, in the same order as
                                    // a_filenames.
                                    string docno = form3.DocNos[processingFileIndex];
                                    string revno = form3.RevNos[processingFileIndex];
                                    string doctitle = form3.DocTitles[processingFileIndex];
                                    string invdate = form3.InvDates[processingFileIndex];
                                    string status = form3.StatVal[processingFileIndex];
                                    string invtotal = form3.InvTotals[processingFileIndex];
                                    string ponum = form3.PONum[processingFileIndex];

                                    // Scanned invoices map the OCR values to invoice fields. Every
                                    // other entity gets document-style fields, and some of those
                                    // apply only to bridevik_drawing or bridevik_managed_document.
                                    if (entityname == "bridevik_scannedinvoice")
                                    {
                                        if (docno != "")
                                            e1["bridevik_invoice"] = docno;
                                        if (invdate != "")
                                        {
                                            DateTime dt1 = DateTime.Now;
                                            // A date that does not parse is silently left out of
                                            // the record. The same holds for the amount and the
                                            // custom date fields below.
                                            if (DateTime.TryParse(invdate, out dt1))
                                                e1["bridevik_invoicedate"] = dt1;
                                        }
                                        if (invtotal != "")
                                        {
                                            decimal parsed = new decimal();
                                            if (Decimal.TryParse(invtotal, out parsed))
                                                e1["bridevik_amount"] = parsed;
                                        }
                                        if (ponum != "")
                                        {
                                            // The purchase order entity is searched first. The
                                            // subcontract entity is tried only when no purchase
                                            // order matches, so at most one of the two lookups is
                                            // set.
                                            Guid pocchkid = this.CheckPOExists(ponum, "bridevik_purchaseorder");
                                            if (pocchkid != Guid.Empty)
                                            {
                                                e1["bridevik_purchaseorderid"] = new EntityReference("bridevik_purchaseorder", pocchkid);
                                            }
                                            else
                                            {
                                                pocchkid = this.CheckPOExists(ponum, "bridevik_subcontract");
                                                if (pocchkid != Guid.Empty)
                                                {
                                                    e1["bridevik_subcontractid"] = new EntityReference("bridevik_subcontract", pocchkid);
                                                }
                                            }
                                        }
                                       
                                    }
                                    else
                                    {
                                        if (docno != "")
                                            e1["bridevik_number"] = docno;
                                        if (revno != "")
                                        {
                                            // The revision goes to a different attribute depending
                                            // on the entity. Other entity types ignore revno.
                                            if (entityname == "bridevik_drawing")
                                                e1["bridevik_revision"] = revno;
                                            if (entityname == "bridevik_managed_document")
                                                e1["bridevik_revnumber"] = revno;
                                        }
                                        if (doctitle != "")
                                        {
                                            e1[this.entity_primarynameattr] = doctitle;
                                            if (entityname == "bridevik_drawing")
                                                e1["bridevik_title"] = doctitle;
                                        }
                                        if (invdate != "" && entityname == "bridevik_drawing")
                                        {
                                            DateTime dt1 = DateTime.Now;
                                            if (DateTime.TryParse(invdate, out dt1))
                                                e1["bridevik_date"] = dt1;
                                        }
                                        if (status != "" && entityname == "bridevik_drawing")
                                        {
                                            // The status text is turned into an option set value.
                                            // Only results above 0 are stored, so unmatched text
                                            // leaves the status unset.
                                            int si = GetOptionsSetValueByText(entityname, "bridevik_status", status);
                                            if (si > 0)
                                                e1["bridevik_status"] = new OptionSetValue(si);
                                        }
                                    }

                                    // Custom values line up by position: the cc-th name takes
                                    // a_customvalues[processingFileIndex][cc]. cc is advanced even
                                    // after a caught failure, which keeps later names matched to
                                    // their values.
                                    if (form3.a_customnames.Count>0)
                                    {
                                        int cc = 0;
                                        foreach (string cname in form3.a_customnames)
                                        {
                                            string cval = "";
                                            try
                                            {
                                                cval = form3.a_customvalues[processingFileIndex][cc]; 
                                                if (cval != "" && cname != "")
                                                {
                                                    AttributeMetadata am1 = BRIDEVIKCommonTools.GetAttributeMetadata(service, entityname, cname);
                                                    // Attributes whose type name contains "date" get a
                                                    // parsed DateTime. Every other type is stored as the
                                                    // raw string.
                                                    if (am1.AttributeTypeName.Value.ToLower().Contains("date"))
                                                    {
                                                        DateTime dt1 = DateTime.Now;
                                                        if (DateTime.TryParse(cval, out dt1))
                                                            e1[cname] = dt1;
                                                    }
                                                    else
                                                        e1[cname] = cval;
                                                }
                                            }
                                            catch
                                            {
                                                // A missing value index or a failed metadata lookup
                                                // only logs this line. The record is still created
                                                // without that field.
                                                logWrite("Could not update " + cname + " with value " + cval 
                                                    + "....", false);
                                            }
                                            cc++;
                                        }
                                    }
                                }

                                    // The Guid returned by Create becomes entityid. It is later
                                    // upper-cased for the fallback name and for the upload URL.
                                    entityid = service.Create(e1).ToString();

                                    System.Threading.Thread.Sleep(timeoutbeforecreatingnextrecord);

                                    List<string> columnset1 = new List<string>();
                                    columnset1.Add(entity_primarynameattr);
                                    columnset1.Add("createdon");
                                    if (a_parentsettings.Count > 0)
                                    {
                                        for (int i = 0; i < a_parentsettings.Count; i++)
                                        {
                                            columnset1.Add(a_parentsettings[i][1]);
                                        }
                                    }

                                    // The record is read back so the stored primary name, which
                                    // may differ from what was sent, is the one shown and logged.
                                    Entity newentity = BRIDEVIKCommonTools.GetEntityById(service, entityname, entityid, columnset1.ToArray());
                                    if (newentity != null)
                                    {
                                        dt = (DateTime)(newentity["createdon"]);
                                        dt = dt.ToLocalTime();
                                        dts = dt.ToString("G");

                                        if (newentity.Contains(entity_primarynameattr) == true)
                                        {
                                            if (newentity[entity_primarynameattr] != null)
                                            {
                                                recordname = newentity[entity_primarynameattr].ToString().Trim();
                                            }
                                        }
                                        if (recordname == "" || recordname == "()")
                                        {
                                            recordname = "Id={" + entityid.ToUpper() + "} created on " + dts;
                                        }

                                        List<string> newentityfields = new List<string>();
                                        newentityfields.Add(entityname);
                                        newentityfields.Add(entityid);
                                        newentityfields.Add(recordname);
                                        if (a_parentsettings.Count > 0)
                                        {
                                            for (int i = 0; i < a_parentsettings.Count; i++)
                                            {
                                                string val = "";
                                                if (newentity.Contains(a_parentsettings[i][1]) == true)
                                                {
                                                    if (newentity[a_parentsettings[i][1]] != null)
                                                    {
                                                        val = ((EntityReference)(newentity[a_parentsettings[i][1]])).Id.ToString();
                                                    }
                                                }
                                                newentityfields.Add(val);
                                            }
                                        }

                                        dontprocessradiobuttonchange = true;
                                        // Unlike the copy branch, the new record is added to the
                                        // combo box in OCR mode as well.
                                        this.a_existingrecords.Add(newentityfields.ToArray());
                                        this.cmbExistingRecord.Items.Add(new ComboBoxItem(recordname, entityid));
                                        this.cmbExistingRecord.SelectedIndex = this.cmbExistingRecord.Items.Count - 1;

                                        // Action 2 becomes action 3 after its first record, so
                                        // every later file links to that record. Action 1 stays 1
                                        // and creates again for the next file.
                                        if (this.selectedAction == 2)
                                        {
                                            this.rbLinkAllToExisting.Checked = true;
                                            this.selectedAction = 3;
                                            this.oldAction = 3;
                                        }
                                        dontprocessradiobuttonchange = false;
                                    }
                            }

                            logWrite(" " + recordname + " ... ", false);
                        }
                    }

                    // entityid is empty here only when the copy branch produced no record. Actions
                    // 1, 2 and 3 always reach this point with an id, or they have already thrown.
                    if (entityid != "")
                    {
                        // The record id and user id are sent in upper-case braces. Only crmUrl is
                        // URL-encoded. bridevik_token is appended as is, so it must already begin
                        // with "&" if it is meant to be a separate parameter.
                        string postUrl = bridevik_url + "/ISV/TorlaRa/BRIDEVIK/Tools/Default.aspx?cmd=UploadBRIDEVIKDoc&" + "entity=" + entityname + "&id={" + entityid.ToUpper() + "}&" + "orgname=" + orgName + "&userid={" + userId.ToUpper() + "}&crmurl=" + HttpUtility.UrlEncode(crmUrl) + bridevik_token;

                        // The metadata travels in the query string and the raw file bytes form the
                        // request body. The file name is sent separately in the X_FILENAME header.
                        HttpWebRequest webrequest = (HttpWebRequest)HttpWebRequest.Create(postUrl);

                        webrequest.Method = "POST";
                        webrequest.IfModifiedSince = new DateTime(2000, 1, 1);
                        // Explicit credentials are used only when user name, password and domain
                        // are all non-empty. Otherwise the current Windows user's default network
                        // credentials are sent.
                        if (UserName != "" && Password != "" && Domain != "")
                        {
                            webrequest.Credentials = new NetworkCredential(UserName, Password, Domain);
                        }
                        else
                        {
                            webrequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }

                        // ContentLength must equal the number of bytes written to the request
                        // stream, or HttpWebRequest rejects the request.
                        webrequest.ContentLength = a_filecontent[processingFileIndex].Length;
                        webrequest.Headers["X_FILENAME"] = a_filenames[processingFileIndex];
                        // -1 means infinite, so a large file or a slow server blocks the upload thread
                        // until the transfer ends.
                        webrequest.Timeout = -1;
                        webrequest.ReadWriteTimeout = -1;

                        using (Stream requestStream = webrequest.GetRequestStream())
                        {
                            requestStream.Write(a_filecontent[processingFileIndex], 0, a_filecontent[processingFileIndex].Length);
                            requestStream.WriteTimeout = -1;
                            requestStream.ReadTimeout = -1;
                            requestStream.Close();
                        }

                        // GetResponse throws a WebException for error status codes. The outer
                        // catch logs its message as the failure reason.
                        HttpWebResponse webResponse = (HttpWebResponse)webrequest.GetResponse();
                        Stream answer = webResponse.GetResponseStream();
                        StreamReader _post = new StreamReader(answer);
                        string strResult = _post.ReadToEnd().Trim();
                        // Closing the reader releases the connection before the reply is parsed.
                        _post.Close();
                        
                        if (strResult != "")
                        {
                            XmlDocument xd = new XmlDocument();
                            // With no resolver set, loading the reply fetches no external DTDs or
                            // entities.
                            xd.XmlResolver = null;
                            // The reply is HTML-decoded before parsing, so a body like &lt;result
                            // success="1"/&gt; is read as XML.
                            xd.LoadXml(HttpUtility.HtmlDecode(strResult));
                            if (xd.SelectSingleNode("/result/@success") != null)
                            {
                                // Only the exact text "1" in the success attribute counts as
                                // success. An empty reply or a missing attribute leaves flag false
                                // with no error text, so only "FAILED!" is logged.
                                if (xd.SelectSingleNode("/result/@success").InnerText == "1")
                                {
                                    flag = true;
                                }
                                else
                                {
                                    // The text of a result/exception element, when present,
                                    // becomes the logged error.
                                    XmlNode xn1 = xd.SelectSingleNode("/result/exception");
                                    if (xn1 != null)
                                    {
                                        err = xn1.InnerText;
                                    }
                                }
                            }
                        }
                        webResponse.Close();
                    }
                    else
                    {
                        err = "\"entityid\" is empty for some reason";
                    }
                }
                else
                {
                    // A skipped file counts as success, so the batch treats it as done.
                    flag = true;
                    logWrite("Skipping upload of file");
                }
                
            }
            catch (System.Exception ex)
            {
                // Exceptions from any step, including CRM calls, parsing and HTTP, end up here.
                // Only the message is kept for the log.
                err = ex.Message;
            }

            if (flag == true)
            {
                logWrite("DONE!");
            }
            else
            {
                logWrite("FAILED!");
                if (err != "")
                {
                    logWrite("ERROR: " + err);
                    logWrite("");
                }
            }
            return flag;
        }

        /// <summary>
        /// The body is empty. The parent combo boxes are read through Controls.Find when each file
        /// is uploaded.
        /// </summary>
        private void cmbParent1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }


    }
}
