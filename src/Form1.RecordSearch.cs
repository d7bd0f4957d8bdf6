/*
 * Provides type-ahead record pickers: one combo for an existing record (tag 0) and up to four
 * parent combos (tags 1 to 4). The event handlers queue text edits and closed drop-downs, and
 * Application_Idle handles one queued item per idle pass. For each item it stores the combo's text
 * and any chosen GUID in a_combotext, then calls GetFilteredRecords. That method asks the CRM
 * service for records whose primary name contains the text, narrowed by ids chosen in related
 * parent combos, rebuilds the combo items behind a blank first item, colours the combo by outcome
 * and may auto-select a match. When a parent's choice changes, later parents that depend on it are
 * queried again in ascending order, followed by the existing-record combo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Fills the combo given as sender for index tag (0 for the existing record, 1 to 4 for
        /// parents). It reads a_combotext[tag], so that entry must be set before the call, as
        /// Application_Idle does. It ends by calling RefreshComboBox, to which thiscomboboxisactive
        /// is only passed on.
        /// </summary>
        private void GetFilteredRecords(object sender, int tag, bool thiscomboboxisactive)
        {
            try
            {
                // filter is the text to search for. selectedGUID is the id of the item chosen when
                // the drop-down closed, or "" after typing or after choosing the blank item.
                string filter = a_combotext[tag][0];
                string selectedGUID = a_combotext[tag][1];

                switch (tag)
                {
                    case 0:
                        #region  (1) get existing record
                        // Non-empty text runs a search. Empty text takes the else branch, which
                        // empties the combo and resets its cache state.
                        if (filter.Length > 0)
                        {
                            // A query runs unless a list is cached and the text extends the last
                            // fetched text. Example: "ab" was fetched and "abc" is typed; every
                            // name containing "abc" also contains "ab", so no query is made.
                            // Typing "ax" after "ab", or deleting a character, queries again.
                            if (!dlExistingRecords || !filter.StartsWith(fsExistingRecords))
                            {
                                bool selectoption = false;
                                int matchcount = 0;
                                int autoselectidx = -1;

                                bool morerecords = false;
                                // The flag is set before the call; an exception later clears it in
                                // the catch below, so the next keystroke queries again.
                                dlExistingRecords = true;
                                ((ComboBox)sender).BackColor = requestingrecords_color;
                                logWrite("Getting existing " + this.qpExistingRecords.entityname + " records containing \"" + filter + "\" ...", false);
                                // DoEvents lets the new colour and log line paint before the
                                // blocking service call.
                                Application.DoEvents();

                                // Kept as the prefix that the next keystroke is compared with.
                                fsExistingRecords = filter;

                                #region * prep parent filters

                                // Each entry pairs a lookup attribute of this entity (element [1]
                                // of the parent setting) with the id chosen in parent combo i+1.
                                // Parent combos are found by name in the order of
                                // a_parentsettings. A parent with no real record chosen adds no
                                // filter.
                                List<string[]> parentfilters = new List<string[]>();
                                if (a_parentsettings.Count > 0)
                                {
                                    for (int i = 0; i < a_parentsettings.Count; i++)
                                    {
                                        Control[] ctrls = Controls.Find("cmbParent" + (i + 1).ToString(), true);
                                        // Index 0 is the blank item, so only an index above 0
                                        // means a record is chosen.
                                        if (((ComboBox)ctrls[0]).SelectedIndex > 0)
                                        {
                                            string id = ((ComboBoxItem)((ComboBox)ctrls[0]).SelectedItem).Value.ToString();
                                            if (id != "")
                                            {
                                                parentfilters.Add(new string[2] { a_parentsettings[i][1], id });
                                            }
                                        }
                                    }
                                }

                                #endregion

                                // Slot 0 of the query's filter is reserved for the name condition
                                // and is overwritten on each search. Typed "ab" becomes [primary
                                // name attribute, "%ab%", "like"], a contains match; the parent
                                // filters are appended after the stored filters.
                                this.qpExistingRecords.filter[0] = new string[3] { this.qpExistingRecords.entity_primarynameattr, "%" + filter + "%", "like" };

                                #region ** get records

                                // Only the first page of MaxRecords rows is fetched. The total
                                // count is requested so the code can tell whether more matches
                                // exist.
                                Microsoft.Xrm.Sdk.Query.PagingInfo paginginfo = new Microsoft.Xrm.Sdk.Query.PagingInfo();
                                paginginfo.Count = MaxRecords;
                                paginginfo.PageNumber = 1;
                                paginginfo.PagingCookie = null;
                                paginginfo.ReturnTotalRecordCount = true;

                                // retrieve records

                                EntityCollection ecCol = BRIDEVIKCommonTools.GetEntities(service, this.qpExistingRecords.entityname, this.qpExistingRecords.filter.Concat(parentfilters).ToArray(), this.qpExistingRecords.cols.ToArray(), this.qpExistingRecords.orderby.ToArray(), this.qpExistingRecords.statecode, false, paginginfo);

                                // esExistingRecords keeps the retrieved entities;
                                // a_existingrecords below holds the name and id strings derived
                                // from them.
                                esExistingRecords = ecCol.Entities.ToList();

                                #endregion

                                // Example: with MaxRecords 50 and 120 matches, morerecords is true
                                // and the list holds 50 rows. TotalRecordCountLimitExceeded also
                                // sets it when the server stops counting.
                                morerecords = ecCol.TotalRecordCount > MaxRecords || ecCol.TotalRecordCountLimitExceeded;
                                logWrite(morerecords
                                        ? "Found " + ecCol.TotalRecordCount.ToString() + " record(s), but only top " + MaxRecords.ToString() + " records retrieved."
                                        : "Found " + esExistingRecords.Count.ToString() + " record(s)");
                                logWrite("");

                                // Cleared on every completed query, including one that finds
                                // nothing, so stale items never remain.
                                a_existingrecords.Clear();
                                ((ComboBox)sender).Items.Clear();
                                if (esExistingRecords.Count > 0)
                                {
                                    int sidx = -1;
                                    foreach (Entity ent in esExistingRecords)
                                    {
                                        sidx++;

                                        #region **** get record details

                                        // Id
                                        string id = ent.Id.ToString();

                                        // Name
                                        DateTime createdonlocal = (DateTime)ent["createdon"];
                                        // createdon is cast to DateTime, converted to local time
                                        // and formatted with "G" for the fallback name below. A
                                        // record without createdon makes the cast throw, and that
                                        // lands in the catch.
                                        createdonlocal = createdonlocal.ToLocalTime();
                                        string createdonstr = createdonlocal.ToString("G");
                                        string name = "";
                                        if (ent.Contains(this.qpExistingRecords.entity_primarynameattr))
                                        {
                                            if (ent[this.qpExistingRecords.entity_primarynameattr] != null)
                                            {
                                                name = ent[this.qpExistingRecords.entity_primarynameattr].ToString().Trim();
                                            }
                                        }
                                        // A blank or "()" name gets an "Id={GUID} created on
                                        // <date>" caption built from the upper-cased id, so every
                                        // item has visible text.
                                        if (name == "" || name == "()")
                                        {
                                            name = "Id={" + id.ToUpper() + "} created on " + createdonstr;
                                        }

                                        #endregion

                                        #region **** fill record details to combo

                                        List<string> a = new List<string>();
                                        a.Add(this.qpExistingRecords.entityname);
                                        a.Add(id);
                                        a.Add(name);
                                        // Entries follow server order, which is the order used for
                                        // the combo items and for autoselectidx.
                                        a_existingrecords.Add(a.ToArray());// [0] = Entity name; [1] = Id; [2] = Name;
                                        // Matching is attempted only when the whole result set
                                        // fits in one page, because a truncated list cannot show
                                        // that a match is unique.
                                        if (!morerecords)
                                        {
                                            // The comparison ignores case, so typed "acme" equals
                                            // "ACME". Each equal name raises matchcount, and
                                            // autoselectidx moves to the latest such record.
                                            if (String.Compare(name, filter, true) == 0)
                                            {
                                                matchcount++;
                                                autoselectidx = sidx;

                                                // A 36-character GUID comes from a closed drop-down.
                                                // With one set, only the record with that id counts:
                                                // an equal name with another id resets the count to
                                                // 0. The matching id forces the count to 1, ends the
                                                // loop and leaves autoselectidx on that record.
                                                if (selectedGUID.Length == 36)
                                                {
                                                    if (id == selectedGUID)
                                                    {
                                                        matchcount = 1;
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        matchcount = 0;
                                                    }
                                                }
                                            }
                                        }

                                        #endregion
                                    }
                                }

                                // After a truncated result the cache is cleared, so a longer text
                                // queries the server again instead of narrowing a partial list. No
                                // record is auto-selected.
                                if (morerecords)
                                {
                                    ((ComboBox)sender).BackColor = morerecords_color;
                                    fsExistingRecords = "";
                                    dlExistingRecords = false;
                                }
                                else
                                {
                                    if (esExistingRecords.Count == 0)
                                    {
                                        ((ComboBox)sender).BackColor = norecords_color;
                                    }
                                    else
                                    {
                                        // The combo auto-selects when exactly one record came back
                                        // and its name equals the typed text ignoring case, or
                                        // when the record of a carried 36-character GUID is found.
                                        selectoption = matchcount == 1 && (esExistingRecords.Count == 1 || selectedGUID.Length == 36);
                                        if (selectoption)
                                        {
                                            ((ComboBox)sender).BackColor = selectedrecords_color;
                                        }
                                        else
                                        {
                                            ((ComboBox)sender).BackColor = notselectedrecords_color;
                                        }
                                    }
                                }

                                // The blank item at index 0 shifts every record by one, hence
                                // autoselectidx + 1 below and the "> 0" checks elsewhere.
                                if (a_existingrecords.Count > 0)
                                {
                                    ((ComboBox)sender).Items.Add(new ComboBoxItem("", ""));
                                    foreach (string[] v in a_existingrecords)
                                    {
                                        ((ComboBox)sender).Items.Add(new ComboBoxItem(v[2], v[1]));
                                    }
                                }

                                if (selectoption)
                                {
                                    ((ComboBox)sender).SelectedIndex = autoselectidx + 1;
                                }
                                else
                                {
                                    ((ComboBox)sender).SelectedIndex = -1;
                                }
                                // a_morerecords is indexed by tag (0 to 4), unlike the per-parent
                                // arrays, which are indexed by tag - 1.
                                a_morerecords[tag] = morerecords;
                            }
                            else
                            {
                                // the same token requested again
                            }
                        }
                        else
                        {
                            // The previous index is read before the items are cleared. If a real
                            // record was selected, the closing handler queues a kind-2 item, so
                            // the cleared choice goes through Application_Idle like a closed
                            // drop-down.
                            int selidx = ((ComboBox)sender).SelectedIndex;
                            if (a_existingrecords.Count > 0)
                            {
                                a_existingrecords.Clear();
                                ((ComboBox)sender).Items.Clear();
                            }
                            ((ComboBox)sender).SelectedIndex = -1;
                            if (selidx > 0)
                            {
                                cmbParent1_DropDownClosed(sender, null);
                            }
                            // With the cache state reset, any new text queries the server.
                            fsExistingRecords = "";
                            dlExistingRecords = false;
                            ((ComboBox)sender).BackColor = SystemColors.Window;

                        }
                        #endregion
                        break;
                    // Cases 1 to 4 are the parent combos. Their arrays dlParents, fsParents,
                    // esParents, qpParents, a_parentrecords and a_parentparents are indexed by tag
                    // - 1.
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                        #region  (2-5) get parent 1-4 record
                        if (filter.Length > 0)
                        {
                            // Same cache rule as for the existing-record combo, kept separately
                            // for each parent.
                            if (!dlParents[tag - 1] || !filter.StartsWith(fsParents[tag - 1]))
                            {
                                bool selectoption = false;
                                int matchcount = 0;
                                int autoselectidx = -1;

                                bool morerecords = false;
                                dlParents[tag - 1] = true;

                                ((ComboBox)sender).BackColor = requestingrecords_color;
                                logWrite("Getting Parent " + tag.ToString() + " (" + qpParents[tag - 1].entityname + ") records containing \"" + filter + "\" ...", false);
                                Application.DoEvents();

                                fsParents[tag - 1] = filter;

                                #region * prep parent filters

                                // Each a_parentparents[tag - 1] entry names another parent in [2]
                                // and this entity's lookup attribute to it in [1]. Only parents
                                // before this one (j < tag - 1) are searched, matched on
                                // a_parentsettings[j][2]. For example, parent 3 can be filtered by
                                // parent 1 or parent 2.
                                List<string[]> parentfilters = new List<string[]>();
                                if (a_parentparents[tag - 1].Count > 0)
                                {
                                    for (int i = 0; i < a_parentparents[tag - 1].Count; i++)
                                    {
                                        string ppname = a_parentparents[tag - 1][i][2];
                                        int idxpp = -1;
                                        for (int j = 0; j < tag - 1; j++)
                                        {
                                            if (a_parentsettings[j][2] == ppname)
                                            {
                                                idxpp = j;
                                                break;
                                            }
                                        }
                                        string id = "";
                                        if (idxpp >= 0)
                                        {
                                            Control[] ctrls = Controls.Find("cmbParent" + (idxpp + 1).ToString(), true);
                                            if (((ComboBox)ctrls[0]).SelectedIndex > 0)
                                            {
                                                id = ((ComboBoxItem)((ComboBox)ctrls[0]).SelectedItem).Value.ToString();
                                            }
                                        }
                                        // If the named parent is not found or has no record
                                        // chosen, an error is logged and the search runs without
                                        // that condition.
                                        if (id != "")
                                        {
                                            parentfilters.Add(new string[2] { a_parentparents[tag - 1][i][1], id });
                                        }
                                        else
                                        {
                                            logWrite("Error: value for lookup field \"" + a_parentparents[tag - 1][i][1] + "\" was not found - it shouldn't have happened.");
                                            logWrite("");
                                        }
                                    }
                                }

                                #endregion

                                // Same "%text%" like condition in slot 0, here on the parent
                                // entity's primary name attribute.
                                this.qpParents[tag - 1].filter[0] = new string[3] { this.qpParents[tag - 1].entity_primarynameattr, "%" + filter + "%", "like" };

                                #region ** get records

                                Microsoft.Xrm.Sdk.Query.PagingInfo paginginfo = new Microsoft.Xrm.Sdk.Query.PagingInfo();
                                paginginfo.Count = MaxRecords;
                                paginginfo.PageNumber = 1;
                                paginginfo.PagingCookie = null;
                                paginginfo.ReturnTotalRecordCount = true;

                                // retrieve records

                                EntityCollection ecCol = BRIDEVIKCommonTools.GetEntities(service, this.qpParents[tag - 1].entityname, this.qpParents[tag - 1].filter.Concat(parentfilters).ToArray(), this.qpParents[tag - 1].cols.ToArray(), this.qpParents[tag - 1].orderby.ToArray(), this.qpParents[tag - 1].statecode, false, paginginfo);

                                esParents[tag - 1] = ecCol.Entities.ToList();

                                #endregion

                                // Same rule as for the existing records: the row total above
                                // MaxRecords, or a count the server stopped, marks the list as
                                // truncated.
                                morerecords = ecCol.TotalRecordCount > MaxRecords || ecCol.TotalRecordCountLimitExceeded;
                                logWrite(morerecords
                                        ? "Found " + ecCol.TotalRecordCount.ToString() + " record(s), but only top " + MaxRecords.ToString() + " records retrieved."
                                        : "Found " + esParents[tag - 1].Count.ToString() + " record(s)");
                                logWrite("");

                                a_parentrecords[tag - 1].Clear();
                                ((ComboBox)sender).Items.Clear();
                                if (esParents[tag - 1].Count > 0)
                                {
                                    int sidx = -1;
                                    foreach (Entity ent in esParents[tag - 1])
                                    {
                                        sidx++;

                                        #region **** get record details

                                        // Id
                                        string id = ent.Id.ToString();

                                        // Name
                                        DateTime createdonlocal = (DateTime)ent["createdon"];
                                        createdonlocal = createdonlocal.ToLocalTime();
                                        string createdonstr = createdonlocal.ToString("G");
                                        string name = "";
                                        if (ent.Contains(this.qpParents[tag - 1].entity_primarynameattr))
                                        {
                                            if (ent[this.qpParents[tag - 1].entity_primarynameattr] != null)
                                            {
                                                // The name is trimmed, so an exact-match test below
                                                // ignores surrounding blanks in the stored name.
                                                name = ent[this.qpParents[tag - 1].entity_primarynameattr].ToString().Trim();
                                            }
                                        }
                                        if (name == "" || name == "()")
                                        {
                                            name = "Id={" + id.ToUpper() + "} created on " + createdonstr;
                                        }

                                        #endregion

                                        #region **** fill record details to combo

                                        List<string> a = new List<string>();
                                        a.Add(this.qpParents[tag - 1].entityname);
                                        a.Add(id);
                                        a.Add(name);
                                        a_parentrecords[tag - 1].Add(a.ToArray());// [0] = Entity name; [1] = Id; [2] = Name;
                                        if (!morerecords)
                                        {
                                            if (String.Compare(name, filter, true) == 0)
                                            {
                                                matchcount++;
                                                autoselectidx = sidx;

                                                if (selectedGUID.Length == 36)
                                                {
                                                    if (id == selectedGUID)
                                                    {
                                                        matchcount = 1;
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        matchcount = 0;
                                                    }
                                                }
                                            }
                                        }

                                        #endregion
                                    }
                                }

                                if (morerecords)
                                {
                                    ((ComboBox)sender).BackColor = morerecords_color;
                                    // Clearing the cache for a truncated parent list forces the
                                    // next keystroke to query again.
                                    fsParents[tag - 1] = "";
                                    dlParents[tag - 1] = false;
                                }
                                else
                                {
                                    if (esParents[tag - 1].Count == 0)
                                    {
                                        ((ComboBox)sender).BackColor = norecords_color;
                                    }
                                    else
                                    {
                                        // Same auto-select rule as for the existing-record combo,
                                        // using this parent's result count.
                                        selectoption = matchcount == 1 && (esParents[tag - 1].Count == 1 || selectedGUID.Length == 36);
                                        if (selectoption)
                                        {
                                            ((ComboBox)sender).BackColor = selectedrecords_color;
                                        }
                                        else
                                        {
                                            ((ComboBox)sender).BackColor = notselectedrecords_color;
                                        }
                                    }
                                }

                                if (a_parentrecords[tag - 1].Count > 0)
                                {
                                    ((ComboBox)sender).Items.Add(new ComboBoxItem("", ""));
                                    foreach (string[] v in a_parentrecords[tag - 1])
                                    {
                                        ((ComboBox)sender).Items.Add(new ComboBoxItem(v[2], v[1]));
                                    }
                                }

                                if (selectoption)
                                {
                                    ((ComboBox)sender).SelectedIndex = autoselectidx + 1;
                                }
                                else
                                {
                                    ((ComboBox)sender).SelectedIndex = -1;
                                }
                                a_morerecords[tag] = morerecords;
                            }
                            else
                            {
                                // the same token requested again
                            }
                        }
                        else
                        {
                            // Clearing a parent with a record chosen also queues a kind-2 item for
                            // this parent combo. Its dependents and the existing-record combo are
                            // then queried again without its id.
                            int selidx = ((ComboBox)sender).SelectedIndex;
                            if (a_parentrecords[tag - 1].Count > 0)
                            {
                                a_parentrecords[tag - 1].Clear();
                                ((ComboBox)sender).Items.Clear();
                            }
                            ((ComboBox)sender).SelectedIndex = -1;
                            if (selidx > 0)
                            {
                                cmbParent1_DropDownClosed(sender, null);
                            }
                            fsParents[tag - 1] = "";
                            dlParents[tag - 1] = false;
                            ((ComboBox)sender).BackColor = SystemColors.Window;
                        }
                        #endregion
                        break;
                }

                // refresh the combobox
                RefreshComboBox(sender, thiscomboboxisactive);
            }
            catch (Exception ex)
            {
              // Any failure, including a missing cmbParentN control or createdon value, ends up
              // here and is logged. The combo keeps whatever state it had reached, and its search
              // runs again at the next keystroke.
              if (tag == 0) dlExistingRecords = false;
              else if (tag > 0 && tag <= 4) dlParents[tag - 1] = false;
              // The label includes the tag, so tag 2 logs as "GetFilteredRecord2".
              logWrite("Exception in GetFilteredRecord" + tag.ToString() + " function: " + ex.Message);
              logWrite("");
            }
        }

        private void cmbParent1_SelectionChangeCommitted(object sender, EventArgs e)
        {

        }

        private void cmbExistingRecord_SelectionChangeCommitted(object sender, EventArgs e)
        {

        }

        private void cmbExistingRecord_TextChanged(object sender, EventArgs e)
        {

        }

        private void cmbExistingRecord_TextUpdate(object sender, EventArgs e)
        {
            // Work is queued and done from Application_Idle so the text event returns at once.
            // Kind 1 means typed text, which drops any selected GUID. The caret is kept for
            // RefreshComboBox, which puts the typed text back after the items are rebuilt.
            a_cmbCursorPos[int.Parse(((ComboBox)sender).Tag.ToString())] = ((ComboBox)sender).SelectionStart;
            // The queue item holds the kind (1) and the combo itself; the text is read later, when
            // the item is handled.
            a_queue.Add(new object[] { 1, sender });
        }

        private void cmbExistingRecord_Leave(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Queues kind 2 for the closed combo. GetFilteredRecords also calls this handler directly
        /// with a null event argument when cleared text drops a selection.
        /// </summary>
        private void cmbParent1_DropDownClosed(object sender, EventArgs e)
        {
            a_queue.Add(new object[] { 2, sender });
        }

        private void cmbParent1_DropDown(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Handles at most one queued item per idle event, oldest first. The combo's text is read
        /// now, not when the item was queued. Several keystrokes queued before an idle pass
        /// therefore all search the current text, and after the first the cache check usually skips
        /// the query.
        /// </summary>
        private void Application_Idle(object sender, EventArgs e)
        {
            if (a_queue.Count > 0)
            {
                object[] a_item = a_queue[0];
                a_queue.RemoveAt(0);

                // Each combo's Tag must parse to its index, 0 for the existing record and 1 to 4
                // for parents.
                int tag = int.Parse(((ComboBox)a_item[1]).Tag.ToString());
                string filter = ((ComboBox)a_item[1]).Text;

                switch ((int)a_item[0])
                {
                    case 1:
                        // Typed text clears the stored GUID, so matching falls back to the name
                        // alone.
                        a_combotext[tag] = new string[] { filter, "" };
                        GetFilteredRecords(a_item[1], tag, true);
                        break;
                    case 2:
                        if (a_combotext[tag][1] == "" && filter != "")
                        {
                            a_combotext[tag][0] = filter;
                        }
                        // With an item selected, its string form and Value become the stored text
                        // and GUID. The blank item at index 0 has the value "", so choosing it
                        // also matches by name only.
                        if (((ComboBox)a_item[1]).SelectedIndex >= 0)
                        {
                            object selobj = ((ComboBox)a_item[1]).SelectedItem;
                            filter = selobj.ToString();
                            string guid = ((ComboBoxItem)selobj).Value.ToString();
                            a_combotext[tag] = new string[] { filter, guid };

                        }
                        else
                        {
                            a_combotext[tag] = new string[] { filter, "" };
                        }


                        // isclosingcombodropdown is true only during this call, so code reached
                        // from it can tell a closed drop-down from typing.
                        isclosingcombodropdown = true;
                        GetFilteredRecords(a_item[1], tag, true);
                        isclosingcombodropdown = false;

                        // filter subsequent parents' parents and record combos
                        if (tag > 0)
                        {
                            // dontprocesscmbparentchange suppresses the cascade. During the
                            // cascade isprocessingparentchange is true, and the finally resets it
                            // even if a call throws.
                            if (!dontprocesscmbparentchange)
                            {
                                isprocessingparentchange = true;
                                lbProcessedFile.Text = "";
                                try
                                {
                                    if (a_parentsettings.Count > 1)
                                    {
                                        // a_parentparents[i] belongs to parent i+1, so starting at
                                        // i = tag checks the parents after the changed one. A
                                        // parent is re-queried when one of its entries names the
                                        // changed parent (a_parentsettings[tag - 1][2]). Example:
                                        // parent 1 changes and parent 3 lists parent 1, so
                                        // cmbParent3 is queried again as tag 3. Ascending order
                                        // means an earlier re-queried parent already shows its new
                                        // list when a later one reads it as a filter.
                                        for (int i = tag; i < a_parentsettings.Count; i++)
                                        {
                                            // search for this cmbparent in list of subsequent parents' parents
                                            if (a_parentparents[i].Count > 0)
                                            {
                                                for (int j = 0; j < a_parentparents[i].Count; j++)
                                                {
                                                    if (a_parentparents[i][j][2] == a_parentsettings[tag - 1][2])
                                                    {
                                                        Control[] ctrls = Controls.Find("cmbParent" + (i + 1).ToString(), true);
                                                        // Clearing the flag forces a query even when the
                                                        // text extends the cached one, because the parent
                                                        // condition has changed.
                                                        dlParents[i] = false;
                                                        GetFilteredRecords(ctrls[0], i + 1, false);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // processed existing record after all the record-combos are filtered
                                    dlExistingRecords = false;
                                    // The existing-record combo is queried last with its cache
                                    // cleared, so it reads every refreshed parent selection.
                                    GetFilteredRecords(cmbExistingRecord, 0, false);
                                }
                                finally
                                {
                                    isprocessingparentchange = false;
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Container-held components are disposed only when disposing is true, that is, on an
            // explicit Dispose rather than during finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
