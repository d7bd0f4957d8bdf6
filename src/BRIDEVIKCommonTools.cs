/*
 * Static helpers for code that talks to a Dynamics CRM organization service. They read entity,
 * attribute, relationship and view metadata, turn string arrays into QueryExpression queries, and
 * read records across every page. Settings are read from a settings record, either from a named
 * attribute or from XML stored in it, and privilege lists read that way can gate dashboards. The
 * helpers also resolve the current user's roles and privileges, change record state, escape text
 * for XML, and open SQL connections that put the CRM user id into CONTEXT_INFO. No state is kept
 * between calls, but OpenSQLConnection and CloseSQLConnection share the caller's connection and
 * command through ref parameters.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk.Metadata;
using System.Linq;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Xml;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader;

/// <summary>
/// Every member is static, and each one that needs the server takes the IOrganizationService as an
/// argument, so one service can be shared by any number of calls.
/// </summary>
public class BRIDEVIKCommonTools
{
    #region Entities
    /// <summary>
    /// EntityFilters.All also returns attributes and relationships, which
    /// GetAttributeMetadata(EntityMetadata, ...) and the relationship helpers below depend on.
    /// </summary>
    public static EntityMetadata GetEntityMetadata(IOrganizationService service, string entity)
    {
        return GetEntityMetadata(service, entity, EntityFilters.All);
    }

    public static EntityMetadata GetEntityMetadata(IOrganizationService service, string entity, EntityFilters entityFilters)
    {
        RetrieveEntityRequest request = new RetrieveEntityRequest();
        request.LogicalName = entity;
        request.EntityFilters = entityFilters;
        // With RetrieveAsIfPublished false, only published metadata is returned, so unpublished
        // customizations are not seen.
        request.RetrieveAsIfPublished = false;
        RetrieveEntityResponse response = (RetrieveEntityResponse)service.Execute(request);
        return response.EntityMetadata;
    }
    #endregion

    #region Attributes
    public static AttributeMetadata GetAttributeMetadata(EntityMetadata entity_meta, string attr_name)
    {
        // entity_meta must have been retrieved with attribute metadata. An unknown attribute name
        // gives null from FirstOrDefault.
        return entity_meta.Attributes.Where(a => a.LogicalName == attr_name).FirstOrDefault();
    }

    public static AttributeMetadata GetAttributeMetadata(IOrganizationService service, string entity, string attr_name)
    {
        RetrieveAttributeRequest request = new RetrieveAttributeRequest();
        request.EntityLogicalName = entity;
        request.LogicalName = attr_name;
        request.RetrieveAsIfPublished = false;
        // Any failure, such as an unknown entity or attribute name, returns null instead of
        // throwing, so callers must check the result for null.
        try
        {
            RetrieveAttributeResponse response = (RetrieveAttributeResponse)service.Execute(request);
            return response.AttributeMetadata;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims attr_value and cuts it to the attribute's MaxLength, then trims again, because the cut
    /// can leave trailing spaces. For example, with MaxLength 4, "  ab  cdef" trims to "ab  cdef",
    /// is cut to "ab  ", and returns "ab". Any attribute that is not String or Memo, or has no
    /// MaxLength, returns "". attr_value must not be null.
    /// </summary>
    public static string CheckStringAttributeLength(AttributeMetadata attr_meta, string attr_value)
    {
        int MaxLength = 0;
        switch (attr_meta.AttributeType.Value)
        {
            case AttributeTypeCode.String:
                if (((StringAttributeMetadata)attr_meta).MaxLength.HasValue)
                {
                    MaxLength = ((StringAttributeMetadata)attr_meta).MaxLength.Value;
                }
                break;
            case AttributeTypeCode.Memo:
                if (((MemoAttributeMetadata)attr_meta).MaxLength.HasValue)
                {
                    MaxLength = ((MemoAttributeMetadata)attr_meta).MaxLength.Value;
                }
                break;
        }
        // MaxLength stays 0 unless a String or Memo attribute declares a maximum, so 0 means that
        // no length rule is known.
        if (MaxLength > 0)
        {
            string attr_str = attr_value.Trim();
            if (attr_str.Length > MaxLength)
            {
                attr_str = attr_str.Substring(0, MaxLength).Trim();
            }
            return attr_str;
        }
        else
        {
            return "";
        }
    }

    #endregion

    #region Get Entities

    public static Entity GetEntityById(IOrganizationService service, string entityname)
    {
        return GetEntityById(service, entityname, null, null);
    }

    public static Entity GetEntityById(IOrganizationService service, string entityname, string id)
    {
        return GetEntityById(service, entityname, id, null);
    }

    public static Entity GetEntityById(IOrganizationService service, string entityname, string[] columns)
    {
        return GetEntityById(service, entityname, null, columns);
    }

    /// <summary>
    /// The id filter assumes the primary key is the entity name followed by "id", so "account"
    /// filters on "accountid". A null or blank id adds no filter, and the first record the server
    /// returns comes back. Because statecode is passed as null here, inactive records are also
    /// found.
    /// </summary>
    public static Entity GetEntityById(IOrganizationService service, string entityname, string id, string[] columns)
    {
        string[][] filter_data = null;
        if ((id != null) && (id.Trim() != ""))
        {
            filter_data = new string[][] { new string[] { entityname + "id", id } };
        }
        // This goes through the full GetEntities path, so every page is read even though only the
        // first entity is used.
        List<Entity> entity_list = GetEntities(service, entityname, filter_data, columns, null, null);
        if (entity_list.Count > 0)
        {
            return entity_list[0];
        }
        else
        {
            return null;
        }
    }

    public static List<Entity> GetEntities(IOrganizationService service, string entityname)
    {
        return GetEntities(service, entityname, null, null);
    }

    public static List<Entity> GetEntities(IOrganizationService service, string entityname, string[] columns)
    {
        return GetEntities(service, entityname, null, columns);
    }

    public static List<Entity> GetEntities(IOrganizationService service, string entityname, string[][] filter_data)
    {
        return GetEntities(service, entityname, filter_data, null);
    }

    public static List<Entity> GetEntities(IOrganizationService service, string entityname, string[][] filter_data, string[] columns)
    {
        return GetEntities(service, entityname, filter_data, columns, null);
    }

    /// <summary>
    /// Overloads that don't take a statecode pass 0, so they return only records with statecode 0
    /// (or enabled users and organizations, see below).
    /// </summary>
    public static List<Entity> GetEntities(IOrganizationService service, string entityname, string[][] filter_data, string[] columns, string[][] order_data)
    {
        return GetEntities(service, entityname, filter_data, columns, order_data, 0);
    }

    public static List<Entity> GetEntities(IOrganizationService service, string entityname, string[][] filter_data, string[] columns, string[][] order_data, int? statecode)
    {
        return GetEntities(service, entityname, filter_data, columns, order_data, statecode, false);
    }

    /// <summary>
    /// Reads every page and flattens the result into a List, because no PagingInfo is passed.
    /// </summary>
    public static List<Entity> GetEntities(IOrganizationService service, string entityname, string[][] filter_data, string[] columns, string[][] order_data, int? statecode, bool distinct)
    {
        return GetEntities(service, entityname, filter_data, columns, order_data, statecode, distinct, null).Entities.ToList();
    }

    /// <summary>
    /// filter_data holds entries of the form [attribute, value] or [attribute, value, operator],
    /// and all of them are ANDed. order_data holds [attribute, direction] pairs. With pageinfo set,
    /// only that single page is returned, and the caller follows MoreRecords and PagingCookie
    /// itself. An empty entityname returns an empty collection without calling the server.
    /// </summary>
    public static EntityCollection GetEntities(IOrganizationService service, string entityname, string[][] filter_data, string[] columns, string[][] order_data, int? statecode, bool distinct, PagingInfo pageinfo)
    {
        if (entityname != "")
        {
            #region prepare query

            QueryExpression query = new QueryExpression();
            // NoLock asks the server to read without taking shared locks.
            query.NoLock = true;
            query.EntityName = entityname;
            if (pageinfo != null)
            {
                query.PageInfo = pageinfo;
            }
            query.Distinct = distinct;
            // No columns, or an empty array, means every column is returned.
            if ((columns == null) || (columns.Length == 0))
            {
                query.ColumnSet = new ColumnSet(true);
            }
            else
            {
                query.ColumnSet = new ColumnSet(columns);
            }


            FilterExpression filter_and = new FilterExpression();
            filter_and.FilterOperator = LogicalOperator.And;

            if (statecode != null)
            {
                ConditionExpression condition_statecode = new ConditionExpression();
                condition_statecode.Operator = ConditionOperator.Equal;
                // systemuser and organization have no statecode and use the isdisabled boolean
                // instead. statecode 0 maps to isdisabled = false, and any other value maps to
                // true. The comparison ignores case.
                if ((string.Compare(entityname, "systemuser", true) == 0) || (string.Compare(entityname, "organization", true) == 0))
                {
                    condition_statecode.AttributeName = "isdisabled";
                    condition_statecode.Values.Add(statecode != 0);
                }
                else
                {
                    condition_statecode.AttributeName = "statecode";
                    condition_statecode.Values.Add(statecode);
                }
                filter_and.AddCondition(condition_statecode);
            }

            if (filter_data != null)
            {
                if (filter_data.Length > 0)
                {
                    // Operators listed here take no value. Only "null" is listed, so a "null"
                    // condition is added without the value in condition_data[1].
                    List<string> condition_op_unique = new List<string>();
                    condition_op_unique.Add("null");
                    foreach (string[] condition_data in filter_data)
                    {
                        // A null value becomes "attribute IS NULL", whatever operator the entry
                        // carries.
                        if (condition_data[1] != null)
                        {
                            if (condition_data[1] != "")
                            {
                                ConditionExpression condition = new ConditionExpression();
                                condition.AttributeName = condition_data[0];
                                // Operators are lowercased, so "LIKE" and "like" both work. A
                                // two-element entry, or any unknown operator, becomes Equal. For
                                // example, {"name", "Ab%", "like"} gives name LIKE 'Ab%', while
                                // {"name", "Ab%"} gives name = 'Ab%'.
                                string condition_op = (condition_data.Length == 3) ? condition_data[2] : "";
                                condition_op = condition_op.ToLower();
                                switch (condition_op)
                                {
                                    case "like":
                                        condition.Operator = ConditionOperator.Like;
                                        break;
                                    case "null":
                                        condition.Operator = ConditionOperator.Null;
                                        break;
                                    default:
                                        condition.Operator = ConditionOperator.Equal;
                                        break;
                                }
                                if (!condition_op_unique.Contains(condition_op))
                                {
                                    condition.Values.Add(condition_data[1]);
                                }
                                filter_and.AddCondition(condition);
                            }
                            else
                            {
                                // An empty-string value is treated as "blank": it becomes
                                // (attribute = "" OR attribute IS NULL), grouped in a nested OR
                                // filter inside the AND criteria. The OR filter is attached before
                                // its conditions are added, which works because it is added by
                                // reference.
                                FilterExpression filter_or = new FilterExpression();
                                filter_or.FilterOperator = LogicalOperator.Or;
                                filter_and.AddFilter(filter_or);
                                ConditionExpression condition1 = new ConditionExpression();
                                condition1.AttributeName = condition_data[0];
                                condition1.Operator = ConditionOperator.Equal;
                                condition1.Values.Add(condition_data[1]);
                                filter_or.AddCondition(condition1);
                                ConditionExpression condition2 = new ConditionExpression();
                                condition2.AttributeName = condition_data[0];
                                condition2.Operator = ConditionOperator.Null;
                                filter_or.AddCondition(condition2);
                            }
                        }
                        else
                        {
                            ConditionExpression condition = new ConditionExpression();
                            condition.AttributeName = condition_data[0];
                            condition.Operator = ConditionOperator.Null;
                            filter_and.AddCondition(condition);
                        }
                    }
                }
            }
            query.Criteria = filter_and;

            if (order_data != null)
            {
                if (order_data.Length > 0)
                {
                    foreach (string[] order_col in order_data)
                    {
                        OrderExpression order = new OrderExpression();
                        order.AttributeName = order_col[0];
                        // The direction is trimmed and uppercased, so " desc" works. Any direction
                        // other than the listed spellings leaves that column out of the ordering
                        // without an error. Orders are applied in array order.
                        switch (order_col[1].Trim().ToUpper())
                        {
                            case "1":
                            case "A":
                            case "ASC":
                            case "ASCENDING":
                                order.OrderType = OrderType.Ascending;
                                query.Orders.Add(order);
                                break;
                            case "-1":
                            case "D":
                            case "DESC":
                            case "DESCENDING":
                                order.OrderType = OrderType.Descending;
                                query.Orders.Add(order);
                                break;
                        }
                    }
                }
            }

            RetrieveMultipleRequest retrieveRequest = new RetrieveMultipleRequest();
            retrieveRequest.Query = query;
            RetrieveMultipleResponse retrieveResponse = (RetrieveMultipleResponse)service.Execute(retrieveRequest);
            // Without paging info every page the server holds is read, following its paging cookie.
            EntityCollection entity_collection = retrieveResponse.EntityCollection;
            if (pageinfo == null)
            {
                // The first request went out without PageInfo and was served as page 1, so the
                // loop starts counting from 1. retrieveRequest.Query refers to this same query
                // object, so changing query.PageInfo here changes every later Execute.
                query.PageInfo = new PagingInfo { PageNumber = 1 };
                EntityCollection page = entity_collection;
                while (page.MoreRecords)
                {
                    query.PageInfo.PageNumber++;
                    // Each request carries the cookie of the page just read, so the server
                    // continues from where that page ended.
                    query.PageInfo.PagingCookie = page.PagingCookie;
                    page = ((RetrieveMultipleResponse)service.Execute(retrieveRequest)).EntityCollection;
                    // Later pages are appended to the first response's collection, which is the
                    // one that is returned.
                    entity_collection.Entities.AddRange(page.Entities);
                }
                // MoreRecords is cleared because the collection now holds every page and callers
                // should not try to page further.
                entity_collection.MoreRecords = false;
            }
            return entity_collection;

            #endregion
        }
        else
        {
            return new EntityCollection();
        }
    }

    #endregion

    #region BRIDEVIK Setting

    /// <summary>
    /// A setting is looked up first as an attribute of the settings record with the same name. If
    /// absent, it is looked up in the XML stored in bridevik_settings, as
    /// &lt;BRIDEVIKSettings&gt;&lt;Setting Name=".." Value=".."/&gt;&lt;/BRIDEVIKSettings&gt;. A blank
    /// result, or any exception while reading or parsing, returns default_value.
    /// </summary>
    public static string GetBRIDEVIKSetting(IOrganizationService service, Entity entity, string name, string default_value)
    {
        // value stays "" whenever nothing is found, so it falls through to default_value at the
        // end.
        string value = "";
        bool is_found = false;

        try
        {
            if (entity != null)
            {
                // The attribute is found only if it is present and non-null. It is converted with
                // GetAttributeStringValue, so a lookup gives its GUID and an option set gives its
                // number.
                object attr_value = GetAttributeValue<object>(entity, name);
                if (attr_value != null)
                {
                    is_found = true;
                    value = GetAttributeStringValue(entity, name);
                }
            }

            // A present attribute whose text is blank still sets is_found, so the XML is not
            // consulted and default_value is returned.
            if (!is_found)
            {
                XmlDocument doc = null;
                string xmlsetting = "";
                // A null entity gives null here through GetAttributeValue, so no XML is parsed.
                object settings_value = GetAttributeValue<object>(entity, "bridevik_settings");
                if (settings_value != null)
                {
                    xmlsetting = (string)settings_value;
                }
                if (xmlsetting != "")
                {
                    doc = new XmlDocument();
                    doc.LoadXml(xmlsetting);
                }
                if (doc != null)
                {
                    // Only the first Setting element whose Name matches exactly, under a root
                    // BRIDEVIKSettings element, is used.
                    XmlNode nod = doc.SelectSingleNode("BRIDEVIKSettings/Setting[@Name=\"" + name + "\"]");
                    if (nod != null)
                    {
                        XmlAttribute xattrVal = nod.Attributes["Value"];
                        if (xattrVal != null)
                        {
                            value = xattrVal.InnerText.Trim();
                        }
                    }
                }
            }
        }
        catch
        {
            value = "";
        }

        // A value made only of whitespace also counts as missing. default_value is returned as
        // given, even if it is null.
        if (value.Trim() == "")
        {
            value = default_value;
        }
        return value;
    }
    #endregion

    #region Attribute Values

    /// <summary>
    /// A null entity or a missing attribute gives default(T), for example null for object or 0 for
    /// int, instead of throwing. A present attribute is read through the SDK's own
    /// GetAttributeValue&lt;T&gt;.
    /// </summary>
    public static T GetAttributeValue<T>(Entity entity, string attr_name)
    {
        if (entity != null)
        {
            if (entity.Contains(attr_name))
            {
                return entity.GetAttributeValue<T>(attr_name);
            }
        }
        return default(T);
    }

    /// <summary>
    /// The result depends only on the entity; this overload forwards without using the service.
    /// </summary>
    public static string GetAttributeStringValue(IOrganizationService service, Entity entity, string attr_name)
    {
        return GetAttributeStringValue(entity, attr_name);
    }

    /// <summary>
    /// Turns an attribute into text: an EntityReference gives its Id only, not its name; an
    /// OptionSetValue gives its integer; Money gives its decimal. DateTime is converted to local
    /// time and written in the sortable "s" pattern yyyy-MM-ddTHH:mm:ss, without an offset.
    /// Anything else uses ToString, trimmed. A null entity, a missing attribute or a null value
    /// gives "".
    /// </summary>
    public static string GetAttributeStringValue(Entity entity, string attr_name)
    {
        string value = "";
        if (entity != null)
        {
            if (entity.Contains(attr_name))
            {
                Object tmp_value = entity[attr_name];
                if (tmp_value != null)
                {
                    // The switch matches on the short type name, so it compares names like "Money"
                    // rather than full type identities.
                    switch (tmp_value.GetType().Name)
                    {
                        case "EntityReference":
                            value = ((EntityReference)tmp_value).Id.ToString();
                            break;
                        case "OptionSetValue":
                            value = ((OptionSetValue)tmp_value).Value.ToString();
                            break;
                        case "Money":
                            value = ((Money)tmp_value).Value.ToString();
                            break;
                        case "DateTime":
                            DateTime value_datetime = (DateTime)tmp_value;
                            // ToLocalTime converts Utc values and treats Unspecified values as
                            // UTC, while values already Local are left unchanged.
                            value_datetime = value_datetime.ToLocalTime();
                            value = value_datetime.ToString("s");
                            break;
                        default:
                            value = tmp_value.ToString().Trim();
                            break;
                    }
                }
            }
        }
        return value;
    }

    #endregion

    /// <summary>
    /// Returns the names of the calling user's roles, sorted by name. The EqualUserId condition
    /// resolves to the identity the service runs as.
    /// </summary>
    public static List<string> GetCurrentUserRoles(IOrganizationService service)
    {
        List<string> userRoles = new List<string>();

        var qry = new QueryExpression
        {
            NoLock = true,
            EntityName = "role",
            ColumnSet = new ColumnSet("name"),
            LinkEntities =
            {
                new LinkEntity
                {
                    // Inner joins go from role through systemuserroles to systemuser, so only
                    // roles that are directly assigned to the user are returned.
                    JoinOperator = JoinOperator.Inner,
                    LinkFromEntityName = "role",
                    LinkToEntityName = "systemuserroles",
                    LinkFromAttributeName = "roleid",
                    LinkToAttributeName = "roleid",
                    LinkEntities =
                    {
                        new LinkEntity
                        {
                            JoinOperator = JoinOperator.Inner,
                            LinkFromEntityName = "systemuserroles",
                            LinkToEntityName = "systemuser",
                            LinkFromAttributeName = "systemuserid",
                            LinkToAttributeName = "systemuserid",
                            LinkCriteria =
                            {
                                Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = "systemuserid",
                                        Operator = ConditionOperator.EqualUserId
                                    }
                                }
                            }
                        }
                    }
                }
            },
            Orders =
            {
                new OrderExpression
                {
                    AttributeName = "name",
                    OrderType = OrderType.Ascending
                }
            }
        };

        var req = new RetrieveMultipleRequest
        {
            Query = qry
        };

        var resp = (RetrieveMultipleResponse)service.Execute(req);
        // Only the first page of results is read, since this request carries no paging loop. Rows
        // without a name are skipped.
        foreach (var entity in resp.EntityCollection.Entities)
        {
            if (entity.Contains("name"))
            {
                userRoles.Add((string)entity["name"]);
            }
        }
        return userRoles;
    }

    /// <summary>
    /// Role names are compared without regard to case. Each call queries the server again, so
    /// repeated checks should reuse the list from GetCurrentUserRoles.
    /// </summary>
    public static bool UserHasRole(IOrganizationService service, string rolename)
    {
        List<string> userRoles = GetCurrentUserRoles(service);
        foreach (string c_role in userRoles)
        {
            if (string.Compare(c_role, rolename, true) == 0)
            {
                return true;
            }
        }
        return false;
    }

    public static string GetCrmUserId(IOrganizationService service)
    {
        WhoAmIRequest request = new WhoAmIRequest();
        WhoAmIResponse response = (WhoAmIResponse)service.Execute(request);
        // WhoAmI gives the id of the user the service runs as, returned as a GUID string.
        return response.UserId.ToString();
    }

    /// <summary>
    /// "&amp;" is replaced first. If it were replaced later, the "&amp;" inside the entities added
    /// by the other steps would be escaped again, so "&lt;" would come out as "&amp;amp;lt;". For
    /// example, "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c". s must not be null.
    /// </summary>
    public static string StringToXMLAdjustment(string s)
    {
        string xmlstr = s.Replace("&", "&amp;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("\"", "&quot;")
                        .Replace("'", "&apos;")
                        ;
        return xmlstr;
    }

    /// <summary>
    /// "&amp;amp;" is decoded last, so text such as "&amp;amp;lt;" comes out as "&amp;lt;", the
    /// text that StringToXMLAdjustment escaped.
    /// </summary>
    public static string XMLToStringAdjustment(string s)
    {
        // Only these five named entities are decoded; numeric references such as "&#60;" stay as
        // they are.
        string xmlstr = s.Replace("&lt;", "<")
                        .Replace("&gt;", ">")
                        .Replace("&quot;", "\"")
                        .Replace("&apos;", "'")
                        .Replace("&amp;", "&")
                        ;
        return xmlstr;
    }

    /// <summary>
    /// Reads the configdb connection string from the registry. The server install is read under
    /// HKLM\SOFTWARE\Microsoft\MSCRM, and the offline client under
    /// HKCU\SOFTWARE\Microsoft\MSCRMClient. The server name is the text between "Data Source=" and
    /// the next ";". For example, "Data Source=SQL01;Initial Catalog=C" gives "SQL01". A missing
    /// key, an empty value, a missing "Data Source=" or a missing ";" after it all return
    /// defaultservername.
    /// </summary>
    public static string GetCRMSQLServerName(string defaultservername, bool isOffline)
    {
        string servername = defaultservername;
        RegistryKey regKey;
        if (!isOffline)
        {
            regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MSCRM");
        }
        else
        {
            regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\MSCRMClient");
        }
        if (regKey != null)
        {
            string configdb = regKey.GetValue("configdb", "").ToString().Trim();
            if (configdb != "")
            {
                string datasource = configdb;
                // The match is case-sensitive, so a value written as "data source=" is not
                // recognized.
                int pos = datasource.IndexOf("Data Source=");
                if (pos >= 0)
                {
                    // Keeps everything after the 12-character "Data Source=" prefix to the end of
                    // the string, and then looks for the ";" that ends the server name.
                    datasource = datasource.Substring(pos + "Data Source=".Length, datasource.Length - pos - "Data Source=".Length).Trim();
                    pos = datasource.IndexOf(";");
                    if (pos >= 0)
                    {
                        servername = datasource.Substring(0, pos).Trim();
                    }
                }
            }
            // The key is closed only when it was opened; a null key needs no cleanup.
            regKey.Close();
        }
        return servername;
    }

    /// <summary>
    /// Impersonation is on by default in this overload.
    /// </summary>
    public static void OpenSQLConnection(ref SqlConnection conn, ref SqlCommand comm, string connectionstring, string userid)
    {
        OpenSQLConnection(ref conn, ref comm, connectionstring, userid, true);
    }

    /// <summary>
    /// An existing conn is reused as it is and assumed to be open; only a null conn is created and
    /// opened. A new command is always created and replaces whatever comm held.
    /// </summary>
    public static void OpenSQLConnection(ref SqlConnection conn, ref SqlCommand comm, string connectionstring, string userid, bool impersonate)
    {
        if (conn == null)
        {
            conn = new SqlConnection(connectionstring);
            conn.Open();
        }
        comm = conn.CreateCommand();
        comm.CommandType = CommandType.Text;
        if (impersonate)
        {
            // Stores the CRM user id in the session's CONTEXT_INFO, so that SQL run later on this
            // connection can tell which CRM user it is acting for. The text is converted in SQL,
            // so a userid that is not a GUID fails with a SQL Server conversion error.
            comm.CommandText = @"
DECLARE @uid uniqueidentifier;
SET @uid = convert(uniqueidentifier, @userid);
SET CONTEXT_INFO @uid;";
            comm.Parameters.AddWithValue("@userid", (object)userid ?? DBNull.Value);
            comm.ExecuteNonQuery();
            // The parameters are cleared so the caller can reuse comm, but CommandText still holds
            // this batch, so the caller must set its own text before running anything.
            comm.Parameters.Clear();
        }
    }

    /// <summary>
    /// Disposes the command and then the connection. Any exception during this is swallowed.
    /// </summary>
    public static void CloseSQLConnection(ref SqlConnection conn, ref SqlCommand comm)
    {
        try
        {
            if (comm != null)
            {
                comm.Dispose();
            }
            conn.Close();
            if (conn != null)
            {
                conn.Dispose();
            }
        }
        catch
        {
        }
        // Both refs are nulled whatever happens above, so a later OpenSQLConnection with the same
        // variables opens a fresh connection.
        comm = null;
        conn = null;
    }

    public static void ActivateRecord(IOrganizationService service, string entity, string id)
    {
        // statecode 0 with statuscode 1. Entities with their own status reasons may need other
        // pairs, passed through ChangeRecordState.
        ChangeRecordState(service, entity, id, 0, 1);
    }

    public static void DeactivateRecord(IOrganizationService service, string entity, string id)
    {
        // statecode 1 with statuscode 2. For other combinations, call ChangeRecordState directly.
        ChangeRecordState(service, entity, id, 1, 2);
    }

    /// <summary>
    /// id must parse as a GUID; new Guid throws FormatException otherwise. The server rejects state
    /// and status pairs that the entity does not allow.
    /// </summary>
    public static void ChangeRecordState(IOrganizationService service, string entity, string id, int statecode, int statuscode)
    {
        // Create and execute the request.
        var setStateRequest =
            new SetStateRequest()
            {
                EntityMoniker = new EntityReference
                    (
                        entity,
                        new Guid(id)
                        ),
                State = new OptionSetValue(statecode),
                Status = new OptionSetValue(statuscode)
            };
        service.Execute(setStateRequest);
    }


    public static int GetEntityTypeCode(IOrganizationService service, string entity)
    {
        string EntityId = "";
        string DisplayName = "";
        string DisplayCollectionName = "";
        return GetEntityTypeCode(service, entity, ref EntityId, ref DisplayName, ref DisplayCollectionName);
    }

    /// <summary>
    /// Reads only entity-level metadata (EntityFilters.Entity), which is enough for the type code
    /// and labels. Any failure, such as an unknown entity, returns 0 and blanks all three ref
    /// strings.
    /// </summary>
    public static int GetEntityTypeCode(IOrganizationService service, string entity, ref string EntityId, ref string DisplayName, ref string DisplayCollectionName)
    {
        int res = 0;
        try
        {
            EntityMetadata entitymetadata = GetEntityMetadata(service, entity, EntityFilters.Entity);
            res = (int)entitymetadata.ObjectTypeCode;
            EntityId = entitymetadata.MetadataId.Value.ToString();
            // A display name falls back to the logical name when it has no label; see
            // GetCrmLabel(EntityMetadata, int).
            DisplayName = GetCrmLabel(entitymetadata, 1);
            DisplayCollectionName = GetCrmLabel(entitymetadata, 2);
        }
        catch
        {
            res = 0;
            EntityId = "";
            DisplayName = "";
            DisplayCollectionName = "";
        }
        return res;
    }

    public static string GetEntityByTypeCode(IOrganizationService service, int ObjectTypeCode)
    {
        string EntityId = "";
        string DisplayName = "";
        string DisplayCollectionName = "";
        return GetEntityByTypeCode(service, ObjectTypeCode, ref EntityId, ref DisplayName, ref DisplayCollectionName);
    }

    /// <summary>
    /// Retrieves metadata for every entity and searches it in memory, so each call is heavy. No
    /// match returns "" and leaves the ref strings as the caller passed them.
    /// </summary>
    public static string GetEntityByTypeCode(IOrganizationService service, int ObjectTypeCode, ref string EntityId, ref string DisplayName, ref string DisplayCollectionName)
    {
        string name = "";
        EntityMetadata[] entity_meta_list = GetAllEntitiesMetadata(service, EntityFilters.Entity);
        EntityMetadata entity_meta = entity_meta_list.Where(a => a.ObjectTypeCode.Value == ObjectTypeCode).FirstOrDefault();
        if (entity_meta != null)
        {
            name = entity_meta.LogicalName;
            EntityId = entity_meta.MetadataId.Value.ToString();
            DisplayName = GetCrmLabel(entity_meta, 1);
            DisplayCollectionName = GetCrmLabel(entity_meta, 2);
        }
        return name;
    }

    public static EntityMetadata[] GetAllEntitiesMetadata(IOrganizationService service, EntityFilters entityFilters)
    {
        RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest();
        request.EntityFilters = entityFilters;
        request.RetrieveAsIfPublished = false;
        RetrieveAllEntitiesResponse response = (RetrieveAllEntitiesResponse)service.Execute(request);
        return response.EntityMetadata;
    }

    public static string GetCrmLabel(Microsoft.Xrm.Sdk.Metadata.OptionMetadata option)
    {
        return GetCrmLabel(option.Label, "");
    }

    public static string GetCrmLabel(Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attr_meta)
    {
        return GetCrmLabel(attr_meta.DisplayName, attr_meta.LogicalName);
    }

    public static string GetCrmLabel(EntityMetadata entity_meta)
    {
        return GetCrmLabel(entity_meta, 1);
    }
    /// <summary>
    /// i selects the label: 1 gives DisplayName and 2 gives DisplayCollectionName. Any other value
    /// gives "". Both fall back to the logical name.
    /// </summary>
    public static string GetCrmLabel(EntityMetadata entity_meta, int i)
    {
        string res = "";
        switch (i)
        {
            case 1: res = GetCrmLabel(entity_meta.DisplayName, entity_meta.LogicalName); break;
            case 2: res = GetCrmLabel(entity_meta.DisplayCollectionName, entity_meta.LogicalName); break;
        }
        return res;
    }

    public static string GetCrmLabel(Microsoft.Xrm.Sdk.Label crm_label)
    {
        return GetCrmLabel(crm_label, "");
    }

    /// <summary>
    /// Prefers the label in the calling user's language, then the first localized label. A null
    /// crm_label or any other failure is caught and yields "". A blank result after trimming
    /// returns default_str.
    /// </summary>
    public static string GetCrmLabel(Microsoft.Xrm.Sdk.Label crm_label, string default_str)
    {
        string label = "";
        try
        {
            label = (crm_label.UserLocalizedLabel != null) ? crm_label.UserLocalizedLabel.Label : (crm_label.LocalizedLabels.Count > 0) ? crm_label.LocalizedLabels[0].Label : "";
        }
        catch
        {
            label = "";
        }
        label = label.Trim();
        if (label == "")
        {
            label = default_str;
        }
        return label;
    }

    /// <summary>
    /// Walks the entity's many-to-one relationships, where this entity holds the lookup. Matches
    /// ignore case. A ReferencingAttribute match stops the walk, so at most one relationship is
    /// found that way. ReferencedEntity collects every relationship pointing at that entity.
    /// entity_meta must have been retrieved with relationship metadata.
    /// </summary>
    private static List<OneToManyRelationshipMetadata> GetOneToManyRelationshipMetadataList(EntityMetadata entity_meta, string ReferencingAttribute, string ReferencedEntity)
    {
        List<OneToManyRelationshipMetadata> oneToManyRelationships = new List<OneToManyRelationshipMetadata>();
        foreach (var manyToOneRelationship in entity_meta.ManyToOneRelationships)
        {
            if (!string.IsNullOrEmpty(ReferencingAttribute))
            {
                if (string.Compare(manyToOneRelationship.ReferencingAttribute, ReferencingAttribute, true) == 0)
                {
                    oneToManyRelationships.Add(manyToOneRelationship);
                    break;
                }
            }
            if (!string.IsNullOrEmpty(ReferencedEntity))
            {
                if (string.Compare(manyToOneRelationship.ReferencedEntity, ReferencedEntity, true) == 0)
                {
                    oneToManyRelationships.Add(manyToOneRelationship);
                }
            }
        }
        return oneToManyRelationships;
    }


    /// <summary>
    /// The list is never null here; an empty list returns null.
    /// </summary>
    public static OneToManyRelationshipMetadata GetOneToManyRelationshipMetadataByReferencingAttribute(EntityMetadata entity_meta, string ReferencingAttribute)
    {
        List<OneToManyRelationshipMetadata> oneToManyRelationships = GetOneToManyRelationshipMetadataList(entity_meta, ReferencingAttribute, null);
        if (oneToManyRelationships == null)
        {
            return null;
        }
        else
        {
            if (oneToManyRelationships.Count > 0)
            {
                return oneToManyRelationships[0];
            }
            else
            {
                return null;
            }
        }
    }

    public static List<OneToManyRelationshipMetadata> GetAllOneToManyRelationshipMetadataByReferencedEntity(EntityMetadata entity_meta, string ReferencedEntity)
    {
        return GetOneToManyRelationshipMetadataList(entity_meta, null, ReferencedEntity);
    }

    /// <summary>
    /// With several lookups to the same entity, the first in the metadata's order is returned.
    /// </summary>
    public static OneToManyRelationshipMetadata GetFirstOneToManyRelationshipMetadataByReferencedEntity(EntityMetadata entity_meta, string ReferencedEntity)
    {
        List<OneToManyRelationshipMetadata> oneToManyRelationships = GetOneToManyRelationshipMetadataList(entity_meta, null, ReferencedEntity);
        if (oneToManyRelationships == null)
        {
            return null;
        }
        else
        {
            if (oneToManyRelationships.Count > 0)
            {
                return oneToManyRelationships[0];
            }
            else
            {
                return null;
            }
        }
    }

    public static Entity GetEntityView(IOrganizationService service, int ObjectTypeCode, int QueryType)
    {
        return GetEntityView(service, ObjectTypeCode, QueryType, 1);
    }

    /// <summary>
    /// Reads system views (savedquery) whose querytype and returnedtypecode match. IsDefault 1 asks
    /// for default views, and any other number asks for views that are not default. The most
    /// recently modified view comes first, and only that one is returned, with its id, layoutxml
    /// and fetchxml. null means no view matched.
    /// </summary>
    public static Entity GetEntityView(IOrganizationService service, int ObjectTypeCode, int QueryType, int IsDefault)
    {
        QueryExpression query = new QueryExpression();
        query.NoLock = true;
        query.EntityName = "savedquery";
        query.Distinct = false;
        ColumnSet columnSet = new ColumnSet();
        columnSet.AddColumn("savedqueryid");
        columnSet.AddColumn("layoutxml");
        columnSet.AddColumn("fetchxml");
        query.ColumnSet = columnSet;

        FilterExpression filter_and = new FilterExpression();
        filter_and.FilterOperator = LogicalOperator.And;

        ConditionExpression condition_querytype = new ConditionExpression();
        condition_querytype.AttributeName = "querytype";
        condition_querytype.Operator = ConditionOperator.Equal;
        condition_querytype.Values.Add(QueryType);
        filter_and.AddCondition(condition_querytype);

        ConditionExpression condition_returnedtypecode = new ConditionExpression();
        condition_returnedtypecode.AttributeName = "returnedtypecode";
        condition_returnedtypecode.Operator = ConditionOperator.Equal;
        condition_returnedtypecode.Values.Add(ObjectTypeCode);
        filter_and.AddCondition(condition_returnedtypecode);

        ConditionExpression condition_isdefault = new ConditionExpression();
        condition_isdefault.AttributeName = "isdefault";
        condition_isdefault.Operator = ConditionOperator.Equal;
        condition_isdefault.Values.Add(IsDefault == 1);
        filter_and.AddCondition(condition_isdefault);

        query.Criteria = filter_and;

        OrderExpression order = new OrderExpression();
        order.AttributeName = "modifiedon";
        order.OrderType = OrderType.Descending;
        query.Orders.Add(order);

        RetrieveMultipleRequest request = new RetrieveMultipleRequest();
        request.Query = query;
        RetrieveMultipleResponse response = (RetrieveMultipleResponse)service.Execute(request);
        if (response.EntityCollection.Entities.Count > 0)
        {
            return response.EntityCollection.Entities[0];
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Joins privilege to roleprivileges, role, systemuserroles and systemuser, and filters on the
    /// user id and the exact privilege name. Any row means that one of the roles assigned to the
    /// user through systemuserroles grants the privilege. crmuserid is passed as a string for
    /// comparison with systemuserid.
    /// </summary>
    public static bool CheckIfUserHasPrivilege(IOrganizationService service, string crmuserid, string privilege)
    {
        bool status = false;
        QueryExpression query = new QueryExpression("privilege");
        query.NoLock = true;
        query.ColumnSet = new ColumnSet(true);
        LinkEntity lnkPrivilegeToRoleprivileges = new LinkEntity("privilege", "roleprivileges", "privilegeid", "privilegeid", JoinOperator.Inner);
        LinkEntity lnkRoleprivilegesToRole = new LinkEntity("roleprivileges", "role", "roleid", "roleid", JoinOperator.Inner);
        LinkEntity lnkRoleToSystemuserroles = new LinkEntity("role", "systemuserroles", "roleid", "roleid", JoinOperator.Inner);
        LinkEntity linkSystemuserrolesToSystemuser = new LinkEntity("systemuserroles", "systemuser", "systemuserid", "systemuserid", JoinOperator.Inner);
        ConditionExpression condition = new ConditionExpression("systemuserid", ConditionOperator.Equal, crmuserid);
        ConditionExpression condition_privilege = new ConditionExpression("name", ConditionOperator.Equal, privilege);
        linkSystemuserrolesToSystemuser.LinkCriteria.AddCondition(condition);
        FilterExpression filter_privilege = new FilterExpression(LogicalOperator.And);
        filter_privilege.Conditions.Add(condition_privilege);
        query.Criteria = filter_privilege;
        lnkRoleToSystemuserroles.LinkEntities.Add(linkSystemuserrolesToSystemuser);
        lnkRoleprivilegesToRole.LinkEntities.Add(lnkRoleToSystemuserroles);
        lnkPrivilegeToRoleprivileges.LinkEntities.Add(lnkRoleprivilegesToRole);
        query.LinkEntities.Add(lnkPrivilegeToRoleprivileges);
        EntityCollection results = service.RetrieveMultiple(query);
        if (results.Entities.Count > 0) status = true;
        return status;
    }

    /// <summary>
    /// The named setting holds privilege names separated by "," or ";". An empty or missing setting
    /// grants access. Otherwise every listed privilege must be held. For example, "prvA; prvB" runs
    /// two checks, and if only prvA is held, countTrue is 1 and length is 2, so the result is
    /// false.
    /// </summary>
    public static bool CheckIfUserHasDashboardRights(BRIDEVIKContext _bridevikContext, string dashboardsettingname)
    {
        bool res = true;
        string dashboardrights = GetBRIDEVIKSetting(_bridevikContext._service, _bridevikContext._bridevikSettings, dashboardsettingname, "").Trim();
        if (dashboardrights != "")
        {
            // All spaces are removed, including inside names, so "prv A" is checked as "prvA".
            dashboardrights = dashboardrights.Replace(" ", "");
            string[] sep = new string[] { ",", ";" };
            string[] dashboardrights_arr = dashboardrights.Split(sep, StringSplitOptions.None);
            int countTrue = 0;
            int length = 0;
            foreach (string p in dashboardrights_arr)
            {
                string p_trim = p.Trim();
                // Empty items, for example from ",," or a trailing separator, are skipped and not
                // counted in length.
                if (p_trim != "")
                {
                    length++;
                    // Each privilege costs one query, using the user id and service held in the
                    // context.
                    if (CheckIfUserHasPrivilege(_bridevikContext._service, _bridevikContext._userId, p_trim))
                    {
                        countTrue = countTrue + 1;
                    }
                }
            }
            if (countTrue < length)
            {
                res = false;
            }
        }
        return res;
    }
}
