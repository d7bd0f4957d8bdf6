/*
 * Copies a document-type record into a new revision and retires the original. It also loads the
 * list of entity types from a web endpoint and handles the log, settings, profile and remove-files
 * controls of the main form. CopyDocument reads the old record through the shared service
 * connection, strips its keys, state and file details, and raises its revision. When OCRUpload is
 * set it applies values scanned for the current file, then creates the copy, copies the related
 * send contact rows and, for submittals, their open submittal items and package links, and finally
 * marks the old record closed. It reads the form-level entityname, the form3 scan arrays and
 * processingFileIndex, so these must be set before it runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Resources;

using System.ServiceModel.Description;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public partial class Form1 : Form
    {
        /*************************************************************************
         * 
         * Document Uploader
         * 
         *  *************/

        /************************************************************
         * 
         * CopyDocument
         * 
         * 
         * *******************************/

        private void CopyDocument(string entity, string id, ref string newid)
        {
            // The second test below overrides the first, so managed documents end with
            // bridevik_revisiondate rather than bridevik_date.
            string curdateattr = "";
            if ((entity == "bridevik_submittal") || (entity == "bridevik_submittalitem"))
            {
                // no date attribs for submittal and submittalitem, yet
            }
            else
            {
                curdateattr = "bridevik_date";
            }
            if (entity == "bridevik_managed_document")
            {
                curdateattr = "bridevik_revisiondate";
            }

            // The same flag name is cleared to false on the copy and set to true on the original
            // at the end, so it must name the attribute that closes this type.
            string finalizedattrname = "";
            if (entity == "bridevik_submittal")
            {
                finalizedattrname = "bridevik_closed";
            }
            else
            {
                finalizedattrname = "bridevik_finalized";
            }

            // Fetches every column of the record whose primary key, named by the entity plus "id"
            // (for example bridevik_drawingid), equals id, so at most one record is copied.
            QueryExpression qx = new QueryExpression
            {
                NoLock = true,
                EntityName = entity,
                ColumnSet = new ColumnSet(true),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                            {
                                new ConditionExpression
                                {
                                    AttributeName = entity + "id",
                                    Operator = ConditionOperator.Equal,
                                    Values = { id }
                                }
                            }
                }
            };
            var olds = new RetrieveMultipleRequest { Query = qx };

            var response = (RetrieveMultipleResponse)service.Execute(olds);

            foreach (var e in response.EntityCollection.Entities)
            {
                // Clearing the Id and the primary key attribute makes Create insert a new record
                // instead of reusing the original's key; the numbering link and the state and
                // status codes are also dropped so the copy does not inherit them.
                e.Id = Guid.Empty;
                if (e.Contains(entity + "id")) { e.Attributes.Remove(entity + "id"); }
                if (e.Contains("bridevik_numerationid")) { e.Attributes.Remove("bridevik_numerationid"); }
                if (e.Contains("statecode")) { e.Attributes.Remove("statecode"); }
                if (e.Contains("statuscode")) { e.Attributes.Remove("statuscode"); }
                // Submittals and submittal items have no date attribute, so curdateattr stays
                // empty and no date is stamped; every other type gets today's date, managed
                // documents on bridevik_revisiondate.
                if (curdateattr != "")
                {
                    if (e.Contains(curdateattr)) { e.Attributes.Remove(curdateattr); }
                    // DateTime.Today carries the local date with a midnight time, so the copy is
                    // dated the day it is made.
                    e[curdateattr] = DateTime.Today;
                }

                // A drawing copy gets a status date of today and starts unapproved, with no
                // approval date.
                if (entity == "bridevik_drawing")
                {
                    if (e.Contains("bridevik_statusdate")) e.Attributes.Remove("bridevik_statusdate");
                    e["bridevik_statusdate"] = DateTime.Today;
                    if (e.Contains("bridevik_approveddate")) { e.Attributes.Remove("bridevik_approveddate"); }
                    if (e.Contains("bridevik_approved")) { e.Attributes.Remove("bridevik_approved"); }
                    e["bridevik_approved"] = false;
                }

                // A submittal copy loses its returned-by and returned-date values; a submittal
                // item copy below loses its due date and its direct package lookup.
                if (entity == "bridevik_submittal")
                {
                    if (e.Contains("bridevik_returnedbyid")) { e.Attributes.Remove("bridevik_returnedbyid"); }
                    if (e.Contains("bridevik_returneddate")) { e.Attributes.Remove("bridevik_returneddate"); }
                }

                if (entity == "bridevik_submittalitem")
                {
                    if (e.Contains("bridevik_duedate")) { e.Attributes.Remove("bridevik_duedate"); }
                    if (e.Contains("bridevik_submittalpackageid")) { e.Attributes.Remove("bridevik_submittalpackageid"); }
                }

                // This branch tests the form field entityname, not the entity parameter, so a
                // recursive submittal item copy follows whichever branch the outer upload chose.
                // Managed documents keep their revision in bridevik_revnumber, all other types in
                // bridevik_revision.
                if (entityname != "bridevik_managed_document")
                {
                    // The stored revision is raised by one: "3" becomes "4", and a missing or
                    // empty value becomes "1". A value that is not a whole number, such as "B",
                    // maps to -1, then 0, and is written as "???". A negative number such as "-2"
                    // becomes -1 and also gives "???".
                    string revNo = "";
                    int iRevNo = 0;
                    if (e.Contains("bridevik_revision"))
                    {
                        revNo = (string)e["bridevik_revision"];
                        e.Attributes.Remove("bridevik_revision");
                    }

                    if (revNo != "")
                    {
                        if (!int.TryParse(revNo, out iRevNo))
                        {
                            iRevNo = -1;
                        }
                    }
                    iRevNo++;

                    if (iRevNo > 0)
                    {
                        e["bridevik_revision"] = iRevNo.ToString();
                    }
                    else
                    {
                        e["bridevik_revision"] = "???";
                    }

                    // For a scanned upload, a non-empty revision read for the current file, picked
                    // by processingFileIndex, replaces the incremented value.
                    if (OCRUpload)
                    {
                        if (form3.RevNos[processingFileIndex] != "")
                        {
                            if (e.Contains("bridevik_revision")) e.Attributes.Remove("bridevik_revision");
                            e["bridevik_revision"] = form3.RevNos[processingFileIndex];
                        }
                    }
                }
                else
                {
                    // The same increment and "???" rule as above, applied to bridevik_revnumber.
                    string revNo = "";
                    int iRevNo = 0;
                    if (e.Contains("bridevik_revnumber"))
                    {
                        revNo = (string)e["bridevik_revnumber"];
                        e.Attributes.Remove("bridevik_revnumber");
                    }

                    if (revNo != "")
                    {
                        if (!int.TryParse(revNo, out iRevNo))
                        {
                            iRevNo = -1;
                        }
                    }
                    iRevNo++;

                    if (iRevNo > 0)
                    {
                        e["bridevik_revnumber"] = iRevNo.ToString();
                    }
                    else
                    {
                        e["bridevik_revnumber"] = "???";
                    }

                    if (OCRUpload)
                    {
                        if (form3.RevNos[processingFileIndex] != "")
                        {
                            if (e.Contains("bridevik_revnumber")) e.Attributes.Remove("bridevik_revnumber");
                            e["bridevik_revnumber"] = form3.RevNos[processingFileIndex];
                        }
                    }
                }


                // A non-empty document number read from the scan replaces bridevik_number whether
                // or not the original had one.
                if (OCRUpload)
                {
                    string DocNo = form3.DocNos[processingFileIndex];
                    if (DocNo != "")
                    {
                        if (e.Contains("bridevik_number")) e.Attributes.Remove("bridevik_number");
                        e["bridevik_number"] = DocNo;
                    }
                }

                // The copy starts not finalized (or not closed for submittals) and loses the
                // re-upload block. It carries none of the original's file name, size, extension or
                // document id, whose attribute names are the entity name plus a suffix.
                if (e.Contains(finalizedattrname)) { e.Attributes.Remove(finalizedattrname); }
                e[finalizedattrname] = false;
                if (e.Contains("bridevik_dontallowtoreuploadfile")) { e.Attributes.Remove("bridevik_dontallowtoreuploadfile"); }
                if (e.Contains(entity + "_filename")) { e.Attributes.Remove(entity + "_filename"); }
                if (e.Contains(entity + "_filesize")) { e.Attributes.Remove(entity + "_filesize"); }
                if (e.Contains(entity + "_fileextension")) { e.Attributes.Remove(entity + "_fileextension"); }
                if (e.Contains(entity + "_documentid")) { e.Attributes.Remove(entity + "_documentid"); }

                if (OCRUpload)
                {
                    if (form3.DocTitles[processingFileIndex] != "")
                    {
                        // The scanned title replaces bridevik_title only if the copied record
                        // already carried a title attribute; a record without one gets no title
                        // from the scan.
                        if (e.Contains("bridevik_title"))
                        {
                            e.Attributes.Remove("bridevik_title");
                            e["bridevik_title"] = form3.DocTitles[processingFileIndex];
                        }
                    }
                    // For types with a date attribute, that attribute was stamped with today
                    // above, so a scanned date that parses replaces it. A date that fails to parse
                    // leaves today's date, and for submittals, where curdateattr is empty, nothing
                    // is set.
                    string InvDate = form3.InvDates[processingFileIndex];
                    if (InvDate != "")
                    {
                        // The initial value is overwritten by TryParse and only used when parsing
                        // succeeds.
                        DateTime ddt = System.DateTime.Now;
                        if (DateTime.TryParse(InvDate, out ddt))
                        {
                            if (e.Contains(curdateattr))
                            {
                                e.Attributes.Remove(curdateattr);
                                e[curdateattr] = ddt;
                            }
                        }
                    }

                    // Custom names and values are paired by position: the value for the n-th name
                    // comes from entry n of the current file's value row, and pairs with an empty
                    // name or value are skipped.
                    if (form3.a_customnames.Count>0)
                    {
                        int iNameIdx = 0;
                        foreach (string sn in form3.a_customnames)
                        {
                            string sv = "";
                            try
                            {
                                sv = form3.a_customvalues[processingFileIndex][iNameIdx];

                                if ((sv != "")&&(sn!=""))
                                {
                                    if (e.Contains(sn)) { e.Attributes.Remove(sn); }
                                    // The attribute type is looked up on the form-level entityname
                                    // rather than on the entity parameter.
                                    AttributeMetadata amd = BRIDEVIKCommonTools.GetAttributeMetadata(service, entityname, sn);
                                    // A type name containing "date", such as DateTimeType, makes
                                    // the value parse as a date. If parsing fails, the attribute,
                                    // already removed above, is left unset on the copy. Any other
                                    // type is stored as the raw string.
                                    if (amd.AttributeTypeName.Value.ToLower().Contains("date")) // Say that is date...
                                    {
                                        DateTime ddt = System.DateTime.Now;
                                        if (DateTime.TryParse(sv, out ddt)) e[sn] = ddt;
                                    }
                                    else
                                    {
                                        e[sn] = sv;
                                    }
                                }
                            }
                            catch
                            {
                                // A failure for one name, such as a value row shorter than the
                                // name list or a failed metadata lookup, is logged and the loop
                                // goes on. The index still advances below, which keeps later names
                                // paired with their own values.
                                logWrite("Could not update " + sn + " with value " + sv + "....", false);
                            }

                            iNameIdx++;
                        }
                    }


                }

                // The new record's id is handed back through newid; if the query found nothing it
                // keeps the value the caller passed in.
                newid = service.Create(e).ToString();
            }

            // With an empty newid from the caller and no copy made, nothing below runs, so the
            // original is neither linked nor closed.
            if (newid != "")
            {
                if (entity!= "bridevik_managed_document")
                {
                    // Related send contact rows live in an entity named after the document type
                    // plus "sendcontact" and point back through the document's key; for
                    // bridevik_drawing these are bridevik_drawingsendcontact and
                    // bridevik_drawingid.
                    string sendcontactentity = entity + "sendcontact";
                    string entityfieldname = entity + "id";
                    // Only active (statecode 0) send contacts of the original are copied, with all
                    // their columns.
                    QueryExpression qx2 = new QueryExpression
                    {
                        NoLock = true,
                        EntityName = sendcontactentity,
                        ColumnSet = new ColumnSet(true),
                        Criteria = new FilterExpression
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = entityfieldname,
                                        Operator = ConditionOperator.Equal,
                                        Values = { id }
                                    },
                                    new ConditionExpression
                                    {
                                        AttributeName = "statecode",
                                        Operator = ConditionOperator.Equal,
                                        Values = { 0 }
                                    }
                                }
                        }
                    };
                    var olds2 = new RetrieveMultipleRequest { Query = qx2 };

                    var response2 = (RetrieveMultipleResponse)service.Execute(olds2);

                    foreach (var e in response2.EntityCollection.Entities)
                    {
                        // Clearing the Id and key turns each row into a new one; the check and the
                        // removal name the same attribute, since both strings build the entity
                        // plus "sendcontactid".
                        e.Id = Guid.Empty;
                        if (e.Contains(sendcontactentity + "id")) { e.Attributes.Remove(entity + "sendcontactid"); }
                        if (e.Contains(entityfieldname)) { e.Attributes.Remove(entityfieldname); }
                        // Send contacts of a submittal item start open again on the copy, with
                        // both finalized and closed set to false.
                        if (entity == "bridevik_submittalitem")
                        {
                            if (e.Contains("bridevik_finalized")) { e.Attributes.Remove("bridevik_finalized"); }
                            e["bridevik_finalized"] = false;
                            if (e.Contains("bridevik_closed")) { e.Attributes.Remove("bridevik_closed"); }
                            e["bridevik_closed"] = false;
                        }



                        // The back link is switched from the original record to the new one.
                        e[entityfieldname] = new EntityReference(entity, new Guid(newid));
                        if (entity == "bridevik_drawing")
                        {
                            // Drawing change notifications are created only for CRM version 8 and
                            // later; crmVersion must be numeric or Convert.ToInt16 throws. The row
                            // expects bridevik_jobcontactid to be present on the send contact.
                            if (Convert.ToInt16(crmVersion) >= 8)
                            {
                                int SendStatus = 0;
                                string JCId = "";
                                // The contact is found through the send contact's job contact.
                                // When no contact id comes back, no notification is made, but the
                                // send contact copy is still created.
                                JCId = ((EntityReference)e["bridevik_jobcontactid"]).Id.ToString();
                                string CId = "";
                                if (JCId != "")
                                {
                                    Entity jc = BRIDEVIKCommonTools.GetEntityById(service, "bridevik_jobcontact", JCId, new string[] { "bridevik_contactid" });
                                    if (jc != null)
                                    {
                                        if (jc.Contains("bridevik_contactid"))
                                        {
                                            if (jc["bridevik_contactid"] != null)
                                            {
                                                CId = ((EntityReference)jc["bridevik_contactid"]).Id.ToString();
                                            }
                                        }
                                    }
                                }
                                if (CId != "")
                                {
                                    // Create compare notification row
                                    Entity DCHN = new Entity("bridevik_drawingchangenotification");

                                    // The notification ties the new drawing to the contact found
                                    // above.
                                    DCHN["bridevik_drawingid"] = new EntityReference("bridevik_drawing", new Guid(newid));
                                    DCHN["bridevik_contactid"] = new EntityReference("bridevik_contact", new Guid(CId));
                                    // SendStatus is always 0 here, so every notification is
                                    // created with bridevik_donotsend set to true.
                                    DCHN["bridevik_donotsend"] = SendStatus != 1;
                                    service.Create(DCHN);
                                }
                            }
                        }


                        // Created after any notification, carrying the link to the new record.
                        service.Create(e);
                    }

                }

                // Copying a submittal also copies its open submittal items and the package item
                // rows that tie them to the submittal.
                if (entity == "bridevik_submittal")
                {
                    string entityname1 = "bridevik_submittalpackageitem";
                    string entityfieldname1 = "bridevik_submittalitemid";
                    string entityfieldname2 = "bridevik_submittalpackageid";


                    // Only the submittal item lookup is read from each active package item of the
                    // original submittal.
                    QueryExpression qx1 = new QueryExpression
                    {
                        NoLock = true,
                        EntityName = entityname1,
                        ColumnSet = new ColumnSet(new string[] { entityfieldname1 }),
                        Criteria = new FilterExpression
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = entityfieldname2,
                                        Operator = ConditionOperator.Equal,
                                        Values = { id }
                                    },
                                    new ConditionExpression
                                    {
                                        AttributeName = "statecode",
                                        Operator = ConditionOperator.Equal,
                                        Values = { 0 }
                                    }
                                }
                        }
                    };
                    var oldspi1 = new RetrieveMultipleRequest { Query = qx1 };

                    var response1 = (RetrieveMultipleResponse)service.Execute(oldspi1);

                    // every SPI to be duplicated
                    foreach (var e in response1.EntityCollection.Entities)
                    {
                        string oldsitemid = "";
                        if (e.Contains(entityfieldname1)) 
                        {
                            oldsitemid = ((EntityReference)e[entityfieldname1]).Id.ToString();
                        }

                        if (oldsitemid != "")
                        {

                            // The item is fetched only if it is active and neither closed nor
                            // finalized, where an empty flag counts as not set; an item with
                            // either flag true is not carried over.
                            QueryExpression qx2 = new QueryExpression
                            {
                                NoLock = true,
                                EntityName = "bridevik_submittalitem",
                                ColumnSet = new ColumnSet(true),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                        {
                                            new ConditionExpression
                                            {
                                                AttributeName = "bridevik_submittalitemid",
                                                Operator = ConditionOperator.Equal,
                                                Values = { oldsitemid }
                                            },
                                            new ConditionExpression
                                            {
                                                AttributeName = "statecode",
                                                Operator = ConditionOperator.Equal,
                                                Values = { 0 }
                                            }
                                        },

                                    Filters =
                                    {
                                        new FilterExpression
                                        {
                                            FilterOperator = LogicalOperator.Or,
                                            Conditions = 
                                            {
                                                new ConditionExpression
                                                {
                                                    AttributeName = "bridevik_closed",
                                                    Operator = ConditionOperator.Equal,
                                                    Values = { false }
                                                },
                                                new ConditionExpression
                                                {
                                                    AttributeName = "bridevik_closed",
                                                    Operator = ConditionOperator.Null
                                                }
                                            }
                                        },
                                        new FilterExpression
                                        {
                                            FilterOperator = LogicalOperator.Or,
                                            Conditions = 
                                            {
                                                new ConditionExpression
                                                {
                                                    AttributeName = "bridevik_finalized",
                                                    Operator = ConditionOperator.Equal,
                                                    Values = { false }
                                                },
                                                new ConditionExpression
                                                {
                                                    AttributeName = "bridevik_finalized",
                                                    Operator = ConditionOperator.Null
                                                }
                                            }
                                        },

                                    }
                                }
                            };
                            var oldspi2 = new RetrieveMultipleRequest { Query = qx2 };

                            var response2 = (RetrieveMultipleResponse)service.Execute(oldspi2);

                            if (response2.EntityCollection.Entities.Count>0) // only duplicate SI when not closed and finalized
                            {
                                string newsitemid = "";


                                Entity esi = response2.EntityCollection.Entities[0];
                                // The recursive call copies the item and its send contacts and
                                // marks the old item finalized. Because the entity is
                                // bridevik_submittalitem, the package branch does not run again,
                                // so recursion stops at one level. OCRUpload and
                                // processingFileIndex are unchanged, so the current file's scanned
                                // values also apply to the item copy, and the braces around the id
                                // are accepted by the Guid parser.
                                CopyDocument("bridevik_submittalitem", "{" + esi.Id.ToString() + "}", ref newsitemid);
                                if (newsitemid != "")
                                {
                                    // The retrieved package item serves as the template for a new
                                    // one linking the new submittal to the new item; the original
                                    // package item keeps its old links.
                                    e.Id = Guid.Empty;
                                    if (e.Contains(entityname1 + "id")) { e.Attributes.Remove(entityname1 + "id"); }
                                    if (e.Contains(entityfieldname2)) { e.Attributes.Remove(entityfieldname2); }

                                    e[entityfieldname2] = new EntityReference(entity, new Guid(newid));

                                    e.Attributes.Remove(entityfieldname1);
                                    // Removing and then reassigning the item lookup swaps it from
                                    // the old item to the copied one.
                                    e[entityfieldname1] = new EntityReference("bridevik_submittalitem", new Guid(newsitemid));

                                    service.Create(e);
                                }
                            }

                        }
                    }

                }

                // close old document
                Entity eo = new Entity(entity);
                // A partial update carrying only the closing flag marks the original record
                // finalized, or closed for submittals; new Guid accepts the id with or without
                // braces.
                eo.Id = new Guid(id);
                eo[finalizedattrname] = true;

                service.Update(eo);


            }

        }

        /// <summary>
        /// Maps each entity type to the flag that marks it as closed; anything not listed uses
        /// bridevik_finalized.
        /// </summary>
        private string GetEntityFinalizedAttrName(string entityname)
        {
            string attrname = "";
            // RFIs share bridevik_closed with submittals, site diaries use bridevik_finalize
            // without a trailing d, and timesheet batches use bridevik_completed; a type such as
            // bridevik_drawing falls to the default.
            switch (entityname)
            {
                case "bridevik_submittal":
                case "bridevik_rfi":
                    attrname = "bridevik_closed";
                    break;
                case "bridevik_sitediary":
                    attrname = "bridevik_finalize";
                    break;
                case "bridevik_mytimesheetbatch":
                    attrname = "bridevik_completed";
                    break;
                default:
                    attrname = "bridevik_finalized";
                    break;
            }

            return attrname;
        }

        /// <summary>
        /// The GetEntitiesList function returns the list of entities from TorlaRa Communication server.
        /// Parameters to the function: no parameters.
        /// </summary>
        /// <returns>bool</returns>

        private bool GetEntitiesList()
        {
            // The list is cleared first, so entries from an earlier call are never kept alongside
            // this reply's.
            a_entities.Clear();
            bool bRes = false;
            string errStr = "";
            logWrite("");
            string LogStr = "Getting entities list (fast method) ... ";
            lbProcessedFile.Text = "Getting entities list ...";
            lbProcessedFile.ForeColor = request_color;
            logWrite(LogStr, false);
            try
            {
                // bridevik_token is appended as is, so it must already begin with its own "&"
                // separator; userId is wrapped in upper-case braces.
                string p_url = bridevik_url + "/ISV/TorlaRa/BRIDEVIK/Tools/Default.aspx?cmd=GetEntitiesList&orgname="+orgName+"&userid={" + userId.ToUpper() + "}&crmurl=" + System.Web.HttpUtility.UrlEncode(crmUrl) + bridevik_token;
                System.Net.HttpWebRequest request_entities = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(p_url);
                request_entities.Method = "GET";
                request_entities.IfModifiedSince = new DateTime(2000, 1, 1);

                // Explicit credentials are used only when user name, password and domain are all
                // non-empty; otherwise the request runs with the default network credentials of
                // the current Windows user.
                if ((UserName != "") && (Password != "") && (Domain != ""))
                {
                    request_entities.Credentials = new System.Net.NetworkCredential(UserName, Password, Domain);
                }
                else
                {
                    request_entities.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                }

                System.Net.HttpWebResponse response_entities = (System.Net.HttpWebResponse)request_entities.GetResponse();
                Stream dataStream_entities = response_entities.GetResponseStream();

                StreamReader reader_entities = new StreamReader(dataStream_entities);
                string s_entities = reader_entities.ReadToEnd().Trim();
                // Closing the reader releases the connection before the reply is parsed.
                reader_entities.Close();

                // An empty reply leaves bRes false with no error text, so only "Failed!" is
                // logged.
                if (s_entities != "")
                {
                    XmlDocument xmlDoc_entities = new XmlDocument();
                    // The reply is HTML-decoded before XML parsing, so entity-escaped markup is
                    // turned back into elements.
                    xmlDoc_entities.LoadXml(System.Web.HttpUtility.HtmlDecode(s_entities));

                    // Success needs a success attribute on the root result element equal to "1". A
                    // missing attribute gives false with no error text, and any other value takes
                    // its message from a result/exception element if one exists.
                    if (xmlDoc_entities.SelectSingleNode("/result/@success") != null)
                    {
                        if (xmlDoc_entities.SelectSingleNode("/result/@success").InnerText == "1")
                        {
                            // Each result/Entity element becomes one entry of three strings:
                            // display collection name, then logical name and primary name field,
                            // both trimmed and lower-cased. An attribute that is left out stays
                            // "", and LogicalName="bridevik_Drawing", for example, is stored as
                            // "bridevik_drawing".
                            XmlNodeList entityList = xmlDoc_entities.SelectNodes("/result/Entity");
                            // A successful reply with no Entity elements still counts as a
                            // failure.
                            if (entityList.Count > 0)
                            {
                                bRes = true;
                                foreach (XmlNode eNode in entityList)
                                {
                                    string entityName = "";
                                    string entityPrimaryField = "";
                                    string displayCollectionName = "";

                                    foreach (XmlAttribute attr in eNode.Attributes)
                                    {
                                        switch (attr.Name)
                                        {
                                            case "LogicalName":
                                                entityName = attr.InnerText.Trim().ToLower();
                                                break;
                                            case "PrimaryNameAttribute":
                                                entityPrimaryField = attr.InnerText.Trim().ToLower();
                                                break;
                                            case "DisplayCollectionName":
                                                displayCollectionName = attr.InnerText.Trim();
                                                break;
                                        }

                                    }

                                    a_entities.Add(new string[] { displayCollectionName, entityName, entityPrimaryField });
                                }
                            }
                            else
                            {
                                errStr = "No entities returned";
                            }
                        }
                        else
                        {
                            XmlNode exception = xmlDoc_entities.SelectSingleNode("/result/exception");
                            if (exception != null)
                            {
                                errStr = exception.InnerText;
                            }
                        }
                    }

                }

                response_entities.Close();
            }
            catch (Exception ex)
            {
                // Network, HTTP status and XML failures land here, and their message is logged as
                // the error.
                errStr = ex.Message;
            }

            if (!bRes)
            {
                logWrite("Failed!");
                if (errStr != "")
                {
                    logWrite("ERROR: " + errStr);
                    logWrite("");
                }
            }

            return bRes;
        }

        /// <summary>
        /// Shows or hides the log box and resizes the form accordingly.
        /// </summary>
        private void btnLog_Click(object sender, EventArgs e)
        {
            // Tag "1" means the log is hidden; the form grows to 600 pixels to show it and shrinks
            // back to its minimum height to hide it.
            if ((string)btnLog.Tag == "1")
            {
                this.Height = 600;
                btnLog.Tag = "2";
                btnLog.Text = "Hide Log";
                tbLog.Visible = true;
            }
            else
            {
                tbLog.Visible = false;
                this.Height = MinimumSize.Height;
                btnLog.Tag = "1";
                btnLog.Text = "Display Log";
            }
        }

        /// <summary>
        /// This procedure opens new form for Settings and run ShowDialog method 
        /// So you can't make any actions with components before closing settings form.
        /// </summary>
        /// <param name="sender">System Object</param>
        /// <param name="e">Event Arguments</param>
        public void btnSettings_Click(object sender, EventArgs e)
        {
            // SaveSettings runs whenever the dialog closes with any result other than OK, for
            // example Cancel.
            if (form2.ShowDialog(this) != DialogResult.OK)
            {
                form2.SaveSettings();
            }
        }

        private void cmbProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            // When bPerformProfileChange is false, the change is ignored. Otherwise the profile
            // name is stored as LastProfile under regkey_root and mirrored into form2's list,
            // whose entries sit one position later: index 0 here selects index 1 there.
            if (bPerformProfileChange)
            {
                regkey_root.SetValue("LastProfile", cmbProfile.SelectedItem.ToString());
                form2.cmbProfile.SelectedIndex = cmbProfile.SelectedIndex + 1;
            }
        }

        private void gbAction_TabIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Btn_Remove_Click
        /// User can remove files from actions queue. 
        /// There are three lists: a_filenames,a_filepaths,a_filecontent
        /// </summary>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            // The count is taken before the three lists are cleared, so the message reports what
            // was removed, for example "3 file(s) removed from cache".
            int iFilesCnt = a_filenames.Count;
            a_filenames.Clear();
            a_filepaths.Clear();
            a_filecontent.Clear();

            // Counters, the three count labels and the progress bar return to zero for the next
            // batch.
            totalFilesCount = 0;
            processedFilesCount = 0;
            lbFilesTotal2.Text = "0";
            lbFilesNotUploaded2.Text = "0";
            lbFilesUploaded2.Text = "0";
            progressBar1.Value = 0;
            string strResult = iFilesCnt.ToString() + " file(s) removed from cache";
            logWrite(strResult);
            lbProcessedFile.Text = strResult;
            lbProcessedFile.ForeColor = request_color;
        }

        /// <summary>
        /// Returns the id of an active record of the given type whose bridevik_number matches; with
        /// several matches the last one returned wins, and with none the result is Guid.Empty.
        /// </summary>
        public Guid CheckPOExists(string ThisPO, string ThisEntityName)
        {
            Guid poid = Guid.Empty;
            // Only the key column is requested, because only each match's Id is used.
            QueryExpression qx = new QueryExpression
            {
                NoLock = true,
                EntityName = ThisEntityName,
                ColumnSet = new ColumnSet(new string[] { ThisEntityName + "id" }),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                            {
                                new ConditionExpression
                                {
                                    AttributeName = "statecode",
                                    Operator = ConditionOperator.Equal,
                                    Values = { 0 }
                                },
                                new ConditionExpression
                                {
                                    AttributeName = "bridevik_number",
                                    Operator = ConditionOperator.Equal,
                                    Values = { ThisPO }
                                }
                            }

                }
            };
            var pos = new RetrieveMultipleRequest { Query = qx };

            var response = (RetrieveMultipleResponse)service.Execute(pos);

            foreach (var s in response.EntityCollection.Entities)
            {
                poid = s.Id;
            }
            return poid;
        }

    }
}
