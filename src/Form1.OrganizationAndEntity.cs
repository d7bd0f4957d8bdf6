/*
 * Connects the form to a CRM organization and fills the organization-dependent and
 * entity-dependent parts of the UI. Choosing an organization resets all entity and parent state,
 * reconnects, reads the BRIDEVIK settings record and builds the entity lists for both this form
 * and form2. Choosing an entity then loads its metadata and collects up to four parent lookups,
 * first from cascade relationships and then from the first enabled numeration setting. It also
 * prepares the query parameters that fill the parent and existing-record combos. The action radio
 * buttons and the quit button act on the state these handlers leave in fields such as
 * a_parentsettings, selectedAction and oldAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Builds a CRM connection string and connects, but only while service is null; callers
		/// reset service first to force a reconnect. Mode 0 takes the URL from the selected
		/// organization, while any other mode reuses the current crmUrl and serviceClient.
		/// </summary>
		public void ConnectToCrmService(int mode = 0)
		{
			if (service == null)
			{
				if (mode == 0)
				{
					service = null;
					if (serviceClient != null) serviceClient.Dispose();
					serviceClient = null;

					// The WebApplication endpoint of the selected discovered organization is the
					// URL the connection string uses.
					crmUrl = OrganizationDetails[cmbOrg.SelectedIndex].Endpoints[EndpointType.WebApplication];
				}

				logWrite("crmUrl: " + crmUrl);

				string conn = "AuthType=";
				string conn2 = "";

				// Online connections use ClientSecret or OAuth. On-premises ones use IFD when
				// authMode is 2 and AD for every other value, 0 included.
				if (isCrmOnline)
				{
					if (isClientSecret)
					{
						conn += "ClientSecret;";
					}
					else
					{
						conn += "OAuth;";
					}
				}
				else
				{
					switch (authMode)
					{
						default: // Active Directory
							{
								conn += "AD;";
								break;
							}
						case 2: // IFD
							{
								conn += "IFD;";
								break;
							}
					}
				}

				conn += "Url=" + crmUrl + ";";

				// Credentials are added only when authMode is above 0. With a client secret,
				// UserName and Password are sent as the client id and the secret. conn2 is a copy
				// with the secret masked, used only for logging.
				if (authMode > 0)
				{
					conn += (isClientSecret ? "ClientId" : "UserName") + "=" + UserName + ";";
					conn += (isClientSecret ? "ClientSecret" : "Password") + "=";
					conn2 = conn + "******;";
					conn += Password + ";";

					string conn3 = "";

					// Online OAuth adds the app id and redirect URI and turns off the login
					// prompt; client-secret logins add nothing here, and on-premises logins add
					// the domain.
					if (isCrmOnline)
					{
						if (!isClientSecret)
						{
							conn3 += "LoginPrompt=never;";
							conn3 += "AppId=" + BRIDEVIKCrmOnline_AppId + ";";
							conn3 += "RedirectUri=" + BRIDEVIKCrmOnline_RedirectUri + ";";
						}
					}
					else
					{
						conn3 += "Domain=" + Domain + ";";
					}

					conn += conn3;
					conn2 += conn3;
				}
				else
				{
					// Without credentials there is nothing to mask, so the logged string equals
					// the real one.
					conn2 = conn;
				}

				// RequireNewInstance=true makes CrmServiceClient open a fresh connection instead
				// of reusing a cached one for the same string.
				string conn4 = "RequireNewInstance=true;";

				conn += conn4;

				conn2 += conn4;

				logWrite("conn: " + conn2);

				serviceClient = new CrmServiceClient(conn);

				if (serviceClient.IsReady)
				{
					// The web proxy client is preferred, and the older OrganizationServiceProxy is
					// used only when it is null.
					service = serviceClient.OrganizationWebProxyClient ?? serviceClient.OrganizationServiceProxy;
					userId = serviceClient.GetMyCrmUserId().ToString();
				}
				else
				{
					// A client that is not ready is turned into an exception with the last CRM
					// error, which the organization handler catches and logs.
					throw new Exception(serviceClient.LastCrmError, serviceClient.LastCrmException);
				}

				RetrieveVersionRequest versionRequest = new RetrieveVersionRequest();
				RetrieveVersionResponse versionResponse = (RetrieveVersionResponse)service.Execute(versionRequest);

				crmVersionFull = versionResponse.Version;

				int pos = crmVersionFull.IndexOf(".");
				if (pos > 0) crmVersion = crmVersionFull.Substring(0, pos).Trim();

				logWrite("Done!");
				logWrite("CRM URL: " + crmUrl);
				logWrite("CRM Version: " + crmVersionFull);
				logWrite("UserId={" + userId.ToUpper() + "}");
			}
		}
		/// <summary>
		/// Runs only when the index really changed, so setting the same index again does nothing.
		/// Controls are locked during the long connect-and-load work, and Application.DoEvents
		/// repaints them between steps.
		/// </summary>
		private void cmbOrg_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (cmbOrg.SelectedIndex != cmbOrg_index_old)
			{
				string str;
				str = "Selecting organization " + OrganizationDetails[cmbOrg.SelectedIndex].UniqueName + " ... ";
				lbProcessedFile.Text = str;
				lbProcessedFile.ForeColor = request_color;
				logWrite(str);

				this.form2.clbEntities.Items.Clear();

				this.form2.cmbOrg.Enabled = false;
				this.form2.clbEntities.Enabled = false;
				this.form2.btnOK.Enabled = false;
				this.form2.btnRetrieveOrganizations.Enabled = false;

				// The flag stops form2's own organization handler from reacting while its combo is
				// synced to this one.
				this.form2.dontprocessorgchange = true;
				this.form2.cmbOrg.SelectedIndex = cmbOrg.SelectedIndex;
				this.form2.dontprocessorgchange = false;

				btnHelp.Enabled = false;
				btnAdd.Enabled = false;
				btnRemove.Enabled = false;
				btnSettings.Enabled = false;
				btnLog.Enabled = false;
				btnQuit.Enabled = false;
				btnProcess.Enabled = false;
				btnOCR.Enabled = false;
				cmbOrg.Enabled = false;
				cmbEntity.Enabled = false;
				cmbProfile.Enabled = false;

				rbCreateNewForAll.Enabled = false;
				rbCreateNewPerFile.Enabled = false;
				rbLinkAllToExisting.Enabled = false;
				rbLinkAllToNewRevision.Enabled = false;
				rbLinkAllToNewRevision.Visible = false;

				cmbExistingRecord.Enabled = false;

				gbParents.Visible = false;
				cmbParent1.Enabled = false;
				cmbParent2.Enabled = false;
				cmbParent3.Enabled = false;
				cmbParent4.Enabled = false;

				Application.DoEvents();

				orgName = OrganizationDetails[cmbOrg.SelectedIndex].UniqueName;
				// Remembers the chosen organization as LastOrg under the current profile's
				// registry key.
				RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPathForProfiles + @"\" + currentProfileName);
				if (key != null)
				{
					key.SetValue("LastOrg", orgName);
					key.Close();
				}

				cmbOrg_index_old = cmbOrg.SelectedIndex;

				// Everything derived from the previous organization is reset. cmbEntity_index_old
				// becomes -1 so the next entity selection passes its change guard.
				selectedAction = 0;
				oldAction = 0;

				entities_meta = null;

				a_parentlookups.Clear();
				a_parentsettings.Clear();
				a_parentrecords.Clear();
				a_parentparents.Clear();

				cmbEntity.Items.Clear();
				a_entities.Clear();
				entityname = "";
				cmbEntity_index_old = -1;
				entity_displayname = "";
				entity_primarynameattr = "";

				cmbParent1.Items.Clear();
				cmbParent2.Items.Clear();
				cmbParent3.Items.Clear();
				cmbParent4.Items.Clear();

				Application.DoEvents();

				bool success = false;
				string entities_error = "";

				logWrite("Connecting to Organization \"" + orgName + "\" ... ", false);
				try
				{
					// A service left from the organization selected before is dropped, so the
					// selected one is connected.
					service = null;
					ConnectToCrmService();

					logWrite("");

					logWrite("Getting BRIDEVIK Settings ... ", false);

					bridevik_url = "";
					string bridevik_url_suffix = "";

					if (crmUrl.ToUpper().StartsWith("HTTPS://"))
					{
						bridevik_url_suffix = "https";
					}
					else
					{
						bridevik_url_suffix = "http";
					}

					Entity ipmsetting = null;

					try
					{
						// The first read asks for two named columns. If it throws for any reason,
						// the read is repeated without a column list.
						ipmsetting = BRIDEVIKCommonTools.GetEntityById(service, "bridevik_setting", new string[] { "bridevik_settings", "bridevik_token" });
					}
					catch
					{
						ipmsetting = BRIDEVIKCommonTools.GetEntityById(service, "bridevik_setting");
					}

					if (ipmsetting != null)
					{
						// The URL key depends on the CRM URL scheme: bridevik_https_url for https,
						// and bridevik_http_url otherwise.
						bridevik_url = BRIDEVIKCommonTools.GetBRIDEVIKSetting(service, ipmsetting, "bridevik_" + bridevik_url_suffix + "_url", "").Trim();
						bridevik_token = BRIDEVIKCommonTools.GetBRIDEVIKSetting(service, ipmsetting, "bridevik_token", "");

						if (bridevik_token != "")
						{
							// A non-empty token becomes a ready query-string fragment with the
							// value URL-encoded, e.g. "a b" becomes "&ipmtoken=a+b".
							bridevik_token = "&ipmtoken=" + HttpUtility.UrlEncode(bridevik_token);
						}

						// A missing URL or a missing settings record sets entities_error, which
						// skips the entity load and ends in the failure branch.
						if (bridevik_url == "")
						{
							entities_error = "\"bridevik_" + bridevik_url_suffix + "_url\" parameter is not specified in BRIDEVIK Settings";
						}
						else
						{
							if (bridevik_url.EndsWith("/")) bridevik_url = bridevik_url.Substring(0, bridevik_url.Length - 1);

							logWrite("Done!");
							logWrite("BRIDEVIK URL: " + bridevik_url);
						}
					}
					else
					{
						entities_error = "BRIDEVIK Settings record doesn't exist";
					}

					if (entities_error == "")
					{
						// The fast listing is tried first. When it reports failure, the slow path
						// builds rows from the metadata of all entities.
						success = GetEntitiesList();

						if (!success)
						{
							logWrite("");

							logWrite("Getting entities list (slow method) ... ", false);

							entities_meta = BRIDEVIKCommonTools.GetAllEntitiesMetadata(service, EntityFilters.Entity);

							foreach (var entity in entities_meta)
							{
								// Only importable entities are listed. Each row is [display name,
								// lowercase logical name, primary name attribute], and later code
								// indexes rows by these positions.
								bool is_importable = entity.IsImportable.HasValue && entity.IsImportable.Value;
								if (is_importable)
								{
									string log_name = entity.LogicalName.ToLower();

									string display_name = "";

									try
									{
										// The plural display name comes from the user's localized
										// label, else the first localized label. Any exception or
										// blank result falls back to the logical name.
										display_name =
											entity.DisplayCollectionName.UserLocalizedLabel != null ?
											entity.DisplayCollectionName.UserLocalizedLabel.Label :
											entity.DisplayCollectionName.LocalizedLabels.Count > 0 ?
											entity.DisplayCollectionName.LocalizedLabels[0].Label :
											"";
									}
									catch
									{
										display_name = "";
									}

									if (display_name.Trim() == "") display_name = log_name;

									string primary_attr = entity.PrimaryNameAttribute;

									a_entities.Add(new string[] { display_name, log_name, primary_attr });
								}
							}

							success = true;
						}
					}
				}
				catch (Exception ex)
				{
					success = false;
					entities_error = ex.Message;
				}

				if (!success)
				{
					logWrite("Failed!");
					logWrite("ERROR: " + entities_error);
					logWrite("");
					lbProcessedFile.Text = "ERROR!";
					lbProcessedFile.ForeColor = error_color;
				}
				else
				{
					// Rows are ordered by display name, ignoring case.
					Comparison<string[]> myComparison = new Comparison<string[]>(CompareEntities);
					a_entities.Sort(myComparison);

					List<string> entities_checked = new List<string>();

					// The value names under the entities registry key, lowercased, are the
					// entities checked for display in the entity combo.
					RegistryKey reg_key_ent = Registry.CurrentUser.OpenSubKey(RegistryPathForEntities);
					if (reg_key_ent != null)
					{
						foreach (string subkey_name in reg_key_ent.GetValueNames())
						{
							entities_checked.Add(subkey_name.ToLower());
						}
						reg_key_ent.Close();
					}

					int lastEntity_index = -1;

					foreach (var row in a_entities)
					{
						// Every entity goes into form2's checklist with its checked state, but
						// only checked ones go into cmbEntity. lastEntity_index records where the
						// remembered entity lands in cmbEntity.
						bool checked_flag = entities_checked.IndexOf(row[1]) >= 0;

						form2.clbEntities.Items.Add(new ComboBoxItem(row[0], row), checked_flag);

						if (checked_flag)
						{
							if (lastEntity == row[1])
							{
								lastEntity_index = cmbEntity.Items.Count;
							}
							cmbEntity.Items.Add(new ComboBoxItem(row[0], row));
						}
					}
					
					// When no entity is checked, the combo lists every entity, so it is never left
					// empty after a successful load.
					if (cmbEntity.Items.Count==0)
                    {
						// if there are no entities that have been checked to appear in the cmbEntity's dropdown list, list them all!

						foreach (var row in a_entities)
						{
							if (lastEntity == row[1])
							{
								lastEntity_index = cmbEntity.Items.Count;
							}
							cmbEntity.Items.Add(new ComboBoxItem(row[0], row));
						}
                    }

					logWrite("Done!");

					logWrite("");

					if (lastEntity_index == -1)
					{
						str = "Please select a required entity";
						lbProcessedFile.Text = str;
						lbProcessedFile.ForeColor = request_color;
						logWrite(str);
						logWrite("");
					}
					else
					{
						// Setting the index raises cmbEntity_SelectedIndexChanged. Because
						// cmbEntity_index_old was reset to -1, that handler loads the remembered
						// entity at once.
						cmbEntity.SelectedIndex = lastEntity_index;
					}

					form2.clbEntities.Enabled = true;
					form2.btnOK.Enabled = true;
					cmbEntity.Enabled = true;

					Application.DoEvents();
				}

				// These controls are re-enabled whether or not loading succeeded. After a failure
				// the entity combo and form2's OK button stay disabled.
				form2.cmbOrg.Enabled = true;
				form2.btnRetrieveOrganizations.Enabled = true;

				btnLog.Enabled = true;
				btnSettings.Enabled = true;
				btnHelp.Enabled = true;
				btnAdd.Enabled = true;
				btnRemove.Enabled = true;
				btnOCR.Enabled = true;
				btnQuit.Enabled = true;
				cmbOrg.Enabled = true;
				cmbProfile.Enabled = true;

				Application.DoEvents();
			}
		}

		/// <summary>
		/// Orders entity rows by display name (element 0), ignoring case; used by the sort above.
		/// </summary>
		int CompareEntities(string[] arr1, string[] arr2)
		{
			return String.Compare(arr1[0], arr2[0], true);
		}

		/// <summary>
		/// Loads everything tied to the chosen entity: parent lookups, the parent combos and the
		/// existing-record query. It then unlocks the UI and restores stored entity settings.
		/// Unchecking the radio buttons below resets the chosen action.
		/// </summary>
		private void cmbEntity_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (cmbEntity.SelectedIndex != cmbEntity_index_old)
			{
				btnProcess.Enabled = false;
				btnOCR.Enabled = false;
				lbProcessedFile.Text = "";

				cmbEntity.Enabled = false;
				btnAdd.Enabled = false;
				btnRemove.Enabled = false;
				btnSettings.Enabled = false;
				btnLog.Enabled = false;
				btnHelp.Enabled = false;
				btnQuit.Enabled = false;
				cmbOrg.Enabled = false;
				cmbProfile.Enabled = false;

				rbCreateNewPerFile.Checked = false;
				rbCreateNewForAll.Checked = false;
				rbLinkAllToExisting.Checked = false;
				rbLinkAllToNewRevision.Checked = false;

				rbCreateNewForAll.Enabled = false;
				rbCreateNewPerFile.Enabled = false;
				rbLinkAllToExisting.Enabled = false;
				rbLinkAllToNewRevision.Enabled = false;

				Application.DoEvents();

				// The combo item holds the entity row: [display name, logical name, primary name
				// attribute].
				string[] ent = (string[])((ComboBoxItem)cmbEntity.SelectedItem).Value;
				entityname = ent[1];

				RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPathForProfiles + @"\" + currentProfileName);
				if (key != null)
				{
					key.SetValue("LastEntity", entityname);
					key.Close();
				}

				entity_displayname = ent[0];
				entity_primarynameattr = ent[2];

				// The new-revision action is offered only for these two entities.
				if (entityname == "bridevik_drawing" || entityname == "bridevik_managed_document")
				{
					rbLinkAllToNewRevision.Visible = true;
				}
				else
				{
					rbLinkAllToNewRevision.Visible = false;
				}

				cmbExistingRecord.Enabled = false;

				cmbParent1.Visible = false;
				cmbParent2.Visible = false;
				cmbParent3.Visible = false;
				cmbParent4.Visible = false;

				gbParents.Visible = false;

				cmbParent1.Enabled = false;
				cmbParent2.Enabled = false;
				cmbParent3.Enabled = false;
				cmbParent4.Enabled = false;

				Application.DoEvents();

				string str;
				str = "Selecting entity " + entityname + " (" + entity_displayname + ") ... ";
				logWrite(str);
				lbProcessedFile.Text = str;
				lbProcessedFile.ForeColor = request_color;
				logWrite("");

				selectedAction = 0;
				oldAction = 0;

				a_existingrecords.Clear();

				cmbExistingRecord.Items.Clear();

				cmbParent1.Items.Clear();
				cmbParent2.Items.Clear();
				cmbParent3.Items.Clear();
				cmbParent4.Items.Clear();

				Application.DoEvents();



				entity_meta = BRIDEVIKCommonTools.GetEntityMetadata(service, entityname, EntityFilters.All);

				a_parentlookups.Clear();
				a_parentsettings.Clear();
				a_parentrecords.Clear();
				a_parentparents.Clear();

				logWrite("Checking entity parent-child relationships ... ", false);

				int count = 0;
				string pm;
				string lookupname;
				string refentname;

				if (entity_meta != null)
				{
					foreach (var lookup in entity_meta.ManyToOneRelationships)
					{
						// A many-to-one relationship counts as a mandatory parent when assign,
						// delete, reparent, share and unshare cascade but merge does not. At most
						// four are kept, and count also includes those left out.
						if
						(
							lookup.CascadeConfiguration.Assign.Value == CascadeType.Cascade
							&&
							lookup.CascadeConfiguration.Delete.Value == CascadeType.Cascade
							&&
							lookup.CascadeConfiguration.Merge.Value == CascadeType.NoCascade
							&&
							lookup.CascadeConfiguration.Reparent.Value == CascadeType.Cascade
							&&
							lookup.CascadeConfiguration.Share.Value == CascadeType.Cascade
							&&
							lookup.CascadeConfiguration.Unshare.Value == CascadeType.Cascade
						)
						{
							count++;
							pm = "1"; // mandatory value
							lookupname = lookup.ReferencingAttribute.ToLower().Trim();
							refentname = lookup.ReferencedEntity.ToLower().Trim();

							// The four parent lists stay index-aligned: a_parentlookups,
							// a_parentsettings, a_parentrecords and a_parentparents each get one
							// entry per parent.
							if (lookupname != "" && refentname != "" && a_parentsettings.Count < 4)
							{
								a_parentlookups.Add(lookupname);
								a_parentsettings.Add(new string[] { pm, lookupname, refentname });
								a_parentrecords.Add(new List<string[]>());
								a_parentparents.Add(new List<string[]>());
							}
						}
					}
				}

				logWrite("Found " + count.ToString() + " parent(s)");

				logWrite("Getting Numeration Settings for " + entityname + " ... ", false);

				// Reads enabled numeration settings for this entity, sorted on createdon, and only
				// the first returned record is used.
				List<Entity> numerationsettings = BRIDEVIKCommonTools.GetEntities(service, "bridevik_numerationsetting", new string[][]
				{
					new string[] { "bridevik_entityname", entityname },
					new string[] { "bridevik_enabled", "1" }
				},
				new string[]
				{
					"bridevik_isparent1mandatory",
					"bridevik_parent1lookupfieldname",
					"bridevik_parent1numberentityname",

					"bridevik_isparent2mandatory",
					"bridevik_parent2lookupfieldname",
					"bridevik_parent2numberentityname",

					"bridevik_isparent3mandatory",
					"bridevik_parent3lookupfieldname",
					"bridevik_parent3numberentityname",

					"bridevik_isparent4mandatory",
					"bridevik_parent4lookupfieldname",
					"bridevik_parent4numberentityname"
				},
				new string[][]
				{
					new string[] { "createdon", "1"}
				}
				);

				if (numerationsettings.Count > 0)
				{

					logWrite("Found!");

					Entity ns = numerationsettings[0];

					// Slots are numbered 1 to 4, matching the bridevik_parentN field names. A slot
					// with an empty lookup or entity name is skipped, so the final parent indexes
					// may not match the slot numbers.
					for (int i = 1; i <= 4; i++)
					{
						pm = "";
						lookupname = "";
						refentname = "";

						if (ns.Contains("bridevik_isparent" + i.ToString() + "mandatory"))
						{
							if (ns["bridevik_isparent" + i.ToString() + "mandatory"] != null)
							{
								bool ism = (bool)ns["bridevik_isparent" + i.ToString() + "mandatory"];
								if (ism)
								{
									pm = "1";
								}
							}
						}

						// A missing, null or false mandatory flag is stored as "0".
						if (pm == "") pm = "0";

						if (ns.Contains("bridevik_parent" + i.ToString() + "lookupfieldname"))
						{
							if (ns["bridevik_parent" + i.ToString() + "lookupfieldname"] != null)
							{
								lookupname = ((string)ns["bridevik_parent" + i.ToString() + "lookupfieldname"]).ToLower().Trim();
							}
						}

						if (ns.Contains("bridevik_parent" + i.ToString() + "numberentityname"))
						{
							if (ns["bridevik_parent" + i.ToString() + "numberentityname"] != null)
							{
								refentname = ((string)ns["bridevik_parent" + i.ToString() + "numberentityname"]).ToLower().Trim();
							}
						}

						if (lookupname != "" && refentname != "")
						{
							// A lookup already found from relationships is not added twice, and
							// the total is still capped at four.
							if (a_parentlookups.IndexOf(lookupname) < 0 && a_parentsettings.Count < 4)
							{
								a_parentlookups.Add(lookupname);
								a_parentsettings.Add(new string[] { pm, lookupname, refentname });
								a_parentrecords.Add(new List<string[]>());
								a_parentparents.Add(new List<string[]>());
							}
						}
					}
				}
				else
				{
					logWrite("Not found!");
				}

				logWrite("Total number of parents found: " + a_parentsettings.Count.ToString());

				// With no parents, all four label and combo pairs are hidden, and the labels get
				// back their default "Parent N" text.
				if (a_parentsettings.Count == 0)
				{
					for (int i = 0; i < 4; i++)
					{
						Control[] lbParentN = this.Controls.Find("lbParent" + (i + 1).ToString(), true);
						lbParentN[0].Visible = false;
						lbParentN[0].Text = "Parent " + (i + 1).ToString();

						Control[] cmbParentN = this.Controls.Find("cmbParent" + (i + 1).ToString(), true);
						cmbParentN[0].Visible = false;
						((ComboBox)cmbParentN[0]).Items.Clear();
					}
				}
				else
				{
					// Parent i is bound to the controls lbParent(i+1) and cmbParent(i+1). The form
					// has only four of each, so parents beyond the fourth are not added above.
					for (int i = 0; i < a_parentsettings.Count; i++)
					{
						logWrite("");
						// Parent settings are [mandatory "1"/"0", lookup field, parent entity].
						logWrite("Parent " + (i + 1).ToString() + " (" + (a_parentsettings[i][0] == "0" ? "not " : "") + "mandatory): in lookup field " + a_parentsettings[i][1] + " linked to entity " + a_parentsettings[i][2]);

						string parent_primary_name = "";
						string display_name = "";
						// When the parent's metadata is found, the row gains its display name and
						// primary name attribute, so it grows to five elements.
						EntityMetadata parent_meta = BRIDEVIKCommonTools.GetEntityMetadata(service, a_parentsettings[i][2], EntityFilters.All);

						if (parent_meta != null)
						{
							parent_primary_name = parent_meta.PrimaryNameAttribute;
							string log_name = parent_meta.LogicalName.ToLower();
							try
							{
								display_name =
									parent_meta.DisplayName.UserLocalizedLabel != null ?
									parent_meta.DisplayName.UserLocalizedLabel.Label :
									parent_meta.DisplayName.LocalizedLabels.Count > 0 ?
									parent_meta.DisplayName.LocalizedLabels[0].Label :
									"";
							}
							catch
							{
								display_name = "";
							}
							if (display_name.Trim() == "") display_name = log_name;

							var arr_new = a_parentsettings[i].ToList();
							arr_new.Add(display_name);
							arr_new.Add(parent_primary_name);
							a_parentsettings[i] = arr_new.ToArray();
						}

						Control[] lbParentN = this.Controls.Find("lbParent" + (i + 1).ToString(), true);
						lbParentN[0].Visible = true;
						// Mandatory parents get a star, e.g. "Project:*". Without metadata the
						// display name stays empty and the label starts with the colon.
						lbParentN[0].Text = display_name + ":" + (a_parentsettings[i][0] == "0" ? "" : "*");

						Control[] cmbParentN = this.Controls.Find("cmbParent" + (i + 1).ToString(), true);
						cmbParentN[0].Visible = true;

						((ComboBox)cmbParentN[0]).Items.Clear();

						// The query setup and the parent-of-parent search run only when metadata
						// gave a primary name, so parent_meta is not null inside.
						if (parent_primary_name != "")
						{
							List<string> lst_columns = new List<string>();
							lst_columns.Add(parent_primary_name);
							lst_columns.Add("createdon");

							List<string[]> lst_linkdata = new List<string[]>();
							lst_linkdata.Add(null);

							// State 0 limits the parent query to records in state 0; the results
							// are ordered by primary name and then createdon.
							int? state = 0;

							List<string[]> lst_additional_fetchxmlorder = new List<string[]>();
							lst_additional_fetchxmlorder.Add(new string[] { parent_primary_name, "1" });
							lst_additional_fetchxmlorder.Add(new string[] { "createdon", "1" });

							qpParents[i] = new BRIDEVIKQueryParams(a_parentsettings[i][2], parent_primary_name, lst_columns, lst_linkdata, lst_additional_fetchxmlorder, state);

							// The handler shared with the existing-record combo is called with
							// this parent combo as sender, and qpParents[i] holds the query built
							// for it.
							cmbExistingRecord_TextUpdate(cmbParentN[0], null);

							if (i > 0)
							{
								// For parent i, each earlier parent j that parent i's entity has a
								// one-to-many relationship with is recorded as [parent i entity,
								// referencing attribute, parent j entity]. For example, the third
								// parent is checked against the first two.
								for (int j = 0; j < i; j++)
								{
									string target_entity = a_parentsettings[j][2];
									string referencingattribute = "";

									OneToManyRelationshipMetadata otmr = BRIDEVIKCommonTools.GetFirstOneToManyRelationshipMetadataByReferencedEntity(parent_meta, target_entity);

									if (otmr != null)
									{
										referencingattribute = otmr.ReferencingAttribute;
										a_parentparents[i].Add(new string[] { a_parentsettings[i][2], referencingattribute, target_entity });
									}
								}
							}
						}
					}

					// Slots past the last parent are hidden and reset so that controls from a
					// previous entity do not remain.
					if (a_parentsettings.Count < 4)
					{
						for (int i = a_parentsettings.Count; i < 4; i++)
						{
							Control[] lbParentN = this.Controls.Find("lbParent" + (i + 1).ToString(), true);
							lbParentN[0].Visible = false;
							lbParentN[0].Text = "Parent " + (i + 1).ToString();

							Control[] cmbParentN = this.Controls.Find("cmbParent" + (i + 1).ToString(), true);
							cmbParentN[0].Visible = false;
							((ComboBox)cmbParentN[0]).Items.Clear();
						}
					}

					gbParents.Visible = true;
				}

				logWrite("");

				RetrieveExistingRecords();

				// The index is stored only after loading, so a re-selection raised during the work
				// would still count as a change.
				cmbEntity_index_old = cmbEntity.SelectedIndex;

				rbCreateNewForAll.Enabled = true;
				rbCreateNewPerFile.Enabled = true;
				rbLinkAllToExisting.Enabled = true;
				rbLinkAllToNewRevision.Enabled = true;

				cmbParent1.Enabled = true;
				cmbParent2.Enabled = true;
				cmbParent3.Enabled = true;
				cmbParent4.Enabled = true;


				cmbEntity.Enabled = true;
				btnAdd.Enabled = true;
				btnRemove.Enabled = true;
				btnOCR.Enabled = true;
				btnSettings.Enabled = true;
				btnLog.Enabled = true;
				btnHelp.Enabled = true;
				btnQuit.Enabled = true;
				cmbOrg.Enabled = true;
				cmbProfile.Enabled = true;

				Application.DoEvents();

				str = "Please select a required action";
				lbProcessedFile.Text = str;
				lbProcessedFile.ForeColor = request_color;
				logWrite(str);
				logWrite("");

				// Stored settings for the entity are loaded last, after every control is enabled
				// again.
				LoadEntitySetting();
			}
		}

		/// <summary>
		/// Builds qpExistingRecords for the current entity and fills cmbExistingRecord through its
		/// text-update handler. Uses entity_meta, entityname and entity_primarynameattr, so it
		/// depends on the entity handler having run.
		/// </summary>
		void RetrieveExistingRecords()
		{
			List<string> lst_columns = new List<string>();
			lst_columns.Add(entity_primarynameattr);
			lst_columns.Add("createdon");

			List<string[]> lst_linkdata = new List<string[]>();
			lst_linkdata.Add(null);

			// When the entity has a finalized attribute that exists in its metadata, a link entry
			// pairs it with "0". The first entry of lst_linkdata is null.
			string finalized_fieldname = GetEntityFinalizedAttrName(entityname);
			if (finalized_fieldname != "")
			{
				if (BRIDEVIKCommonTools.GetAttributeMetadata(entity_meta, finalized_fieldname) != null)
				{
					lst_linkdata.Add(new string[] { finalized_fieldname, "0" });
				}
			}

			// Records are limited to state 0. Entities without a statecode attribute get no state
			// filter, except systemuser and organization, which keep 0.
			int? state = 0;
			if (entityname != "systemuser" && entityname != "organization")
			{
				if (BRIDEVIKCommonTools.GetAttributeMetadata(entity_meta, "statecode") == null) state = null;
			}

			List<string[]> lst_additional_fetchxmlorder = new List<string[]>();
			lst_additional_fetchxmlorder.Add(new string[] { entity_primarynameattr, "1" });
			lst_additional_fetchxmlorder.Add(new string[] { "createdon", "1" });

			qpExistingRecords = new BRIDEVIKQueryParams(entityname, entity_primarynameattr, lst_columns, lst_linkdata, lst_additional_fetchxmlorder, state);

			cmbExistingRecord_TextUpdate(cmbExistingRecord, null);
		}

		/// <summary>
		/// Handles the action radio buttons and reads the action number from the sender's Tag. The
		/// settings are stored first and oldAction is updated last, even while
		/// dontprocessradiobuttonchange suppresses the rest.
		/// </summary>
		private void rbCreateNewPerFile_CheckedChanged(object sender, EventArgs e)
		{
			StoreEntitySetting();
			if (!dontprocessradiobuttonchange)
			{
				btnProcess.Enabled = false;
				lbProcessedFile.Text = "";

				selectedAction = Int32.Parse(((RadioButton)sender).Tag.ToString());
				logWrite("Selected action: " + gbAction.Text.Replace(":", "") + " " + ((RadioButton)sender).Text.Replace(":", ""));
				logWrite("");

				// Actions 3 and above work on an existing record. Going from a lower action to one
				// of these disables the parent combos and reloads the existing records.
				if (selectedAction >= 3)
				{
					if (oldAction < 3)
					{
						cmbParent1.Enabled = false;
						cmbParent2.Enabled = false;
						cmbParent3.Enabled = false;
						cmbParent4.Enabled = false;

						RetrieveExistingRecords();
					}

					string str_add = "";
					if (a_parentsettings.Count > 0)
					{
						str_add = " (you can specify parents to filter existing records)";
					}

					string str = "Please select a required existing record" + str_add + " and then click Upload button";
					lbProcessedFile.Text = str;
					lbProcessedFile.ForeColor = request_color;
					logWrite(str);
					logWrite("");

					cmbExistingRecord.Enabled = true;
				}
				else
				{
					cmbExistingRecord.Enabled = false;

					// Going back from an existing-record action re-enables only the parent combos
					// in use.
					if (oldAction >= 3)
					{
						if (a_parentsettings.Count > 0)
						{
							for (int i = 0; i < a_parentsettings.Count; i++)
							{
								Control[] cmbParentN = this.Controls.Find("cmbParent" + (i + 1).ToString(), true);
								cmbParentN[0].Enabled = true;
							}
						}
					}

					if (a_parentsettings.Count > 0)
					{
						string str = "Please select parents for new records (if required) and then click Upload button";
						lbProcessedFile.Text = str;
						lbProcessedFile.ForeColor = request_color;
						logWrite(str);
						logWrite("");
					}
				}
				// Action 0 means nothing is selected, so Upload stays disabled until an action is
				// chosen.
				if (selectedAction > 0)
				{
					btnProcess.Enabled = true;
				}
			}
			oldAction = selectedAction;
		}

		private void btnQuit_Click(object sender, EventArgs e)
		{
			string str = "";
			if (a_filenames.Count > 0)
			{
				// Warns about files still queued, e.g. 1 gives "1 file has" and 3 gives "3 files
				// have".
				str = a_filenames.Count.ToString() + " file" + (a_filenames.Count > 1 ? "s have" : " has") + " not been uploaded to CRM yet!" + Environment.NewLine + Environment.NewLine;
			}
			if (MessageBox.Show(str + "Are you sure you want to quit the program?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
			{
				// The flag is set before Application.Exit, so it is already true when the forms
				// close.
				allowToClose = true;

				Application.Exit();
			}
		}
	}
}
