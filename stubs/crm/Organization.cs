// STAND-IN: the CRM organization service. A plain stand-in for the Dynamics CRM server: it holds
// one organization read from an XML file (entities with their attributes, records, sign-ins),
// answers the IOrganizationService calls and requests that the program and its helpers send, and
// writes every change back to the file, so a later start sees it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class Organization : IOrganizationService
    {
        readonly string _path;
        readonly XmlDocument _doc = new XmlDocument();
        readonly Dictionary<string, EntityMetadata> _metadata = new Dictionary<string, EntityMetadata>();
        readonly List<Entity> _records = new List<Entity>();

        public string Url { get; private set; }
        public Guid UserId { get; private set; }
        /// <summary>The most records a page holds when a query gives no page size, as on a server.</summary>
        public int PageSize { get; set; } = 5000;

        public Organization(string path)
        {
            _path = path;
            _doc.Load(path);
            Url = Root.GetAttribute("url");
            foreach (XmlElement e in Root.SelectNodes("entity")) _metadata[e.GetAttribute("name")] = BuildMetadata(e);
            foreach (XmlElement r in Root.SelectNodes("record"))
            {
                Entity record = new Entity(r.GetAttribute("entity"), new Guid(r.GetAttribute("id")));
                record[record.LogicalName + "id"] = record.Id;
                foreach (XmlElement f in r.SelectNodes("field")) record[f.GetAttribute("name")] = Parse(Attribute(record.LogicalName, f.GetAttribute("name")), f);
                _records.Add(record);
            }
        }

        XmlElement Root { get { return _doc.DocumentElement; } }

        /// <summary>Returns the system user id of the matching sign-in, else Guid.Empty.</summary>
        public Guid SignIn(string authType, string user, string password)
        {
            foreach (XmlElement login in Root.SelectNodes("login"))
            {
                if (string.Compare(login.GetAttribute("authtype"), authType, true) == 0
                    && string.Compare(login.GetAttribute("user"), user, true) == 0
                    && login.GetAttribute("password") == password)
                {
                    UserId = new Guid(login.GetAttribute("systemuserid"));
                }
            }
            return UserId;
        }

        public OrganizationDetail Detail()
        {
            OrganizationDetail detail = new OrganizationDetail();
            Set(detail, "FriendlyName", Root.GetAttribute("friendlyname"));
            Set(detail, "UniqueName", Root.GetAttribute("uniquename"));
            Set(detail, "OrganizationId", new Guid(Root.GetAttribute("id")));
            Set(detail, "Endpoints", new EndpointCollection());
            detail.Endpoints.Add(EndpointType.WebApplication, Url + "/");
            detail.Endpoints.Add(EndpointType.OrganizationService, Url + "/XRMServices/2011/Organization.svc");
            return detail;
        }

        #region Metadata

        static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        static Label Text(string text)
        {
            Label label = new Label(text, 1033);
            label.UserLocalizedLabel = label.LocalizedLabels[0];
            return label;
        }

        static Guid NameId(string name)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name)));
            }
        }

        EntityMetadata BuildMetadata(XmlElement e)
        {
            string name = e.GetAttribute("name");
            EntityMetadata meta = new EntityMetadata();
            Set(meta, "LogicalName", name);
            Set(meta, "MetadataId", (Guid?)NameId(name));
            Set(meta, "ObjectTypeCode", (int?)int.Parse(e.GetAttribute("typecode")));
            Set(meta, "DisplayName", Text(e.GetAttribute("displayname")));
            Set(meta, "DisplayCollectionName", Text(e.GetAttribute("collectionname")));
            Set(meta, "PrimaryNameAttribute", e.GetAttribute("primaryname"));
            Set(meta, "IsImportable", (bool?)(e.GetAttribute("importable") == "1"));

            List<AttributeMetadata> attributes = new List<AttributeMetadata>();
            List<OneToManyRelationshipMetadata> lookups = new List<OneToManyRelationshipMetadata>();
            // Only these five system attributes are added to each entity, where a server's
            // entities also carry others, such as createdby and modifiedby.
            attributes.Add(BuildAttribute(name + "id", "Uniqueidentifier", null));
            attributes.Add(BuildAttribute("createdon", "DateTime", null));
            attributes.Add(BuildAttribute("modifiedon", "DateTime", null));
            attributes.Add(BuildAttribute("statecode", "State", null));
            attributes.Add(BuildAttribute("statuscode", "Status", null));
            foreach (XmlElement a in e.SelectNodes("attribute"))
            {
                attributes.Add(BuildAttribute(a.GetAttribute("name"), a.GetAttribute("type"), a));
                if (a.GetAttribute("type") == "Lookup")
                {
                    bool parental = a.GetAttribute("parental") == "1";
                    lookups.Add(new OneToManyRelationshipMetadata
                    {
                        ReferencedEntity = a.GetAttribute("target"),
                        ReferencingAttribute = a.GetAttribute("name"),
                        CascadeConfiguration = new CascadeConfiguration
                        {
                            Assign = parental ? CascadeType.Cascade : CascadeType.NoCascade,
                            Delete = parental ? CascadeType.Cascade : CascadeType.RemoveLink,
                            Merge = CascadeType.NoCascade,
                            Reparent = parental ? CascadeType.Cascade : CascadeType.NoCascade,
                            Share = parental ? CascadeType.Cascade : CascadeType.NoCascade,
                            Unshare = parental ? CascadeType.Cascade : CascadeType.NoCascade
                        }
                    });
                }
            }
            Set(meta, "Attributes", attributes.ToArray());
            Set(meta, "ManyToOneRelationships", lookups.ToArray());
            return meta;
        }

        static AttributeMetadata BuildAttribute(string name, string type, XmlElement a)
        {
            AttributeMetadata attr;
            switch (type)
            {
                case "String": attr = new StringAttributeMetadata { MaxLength = int.Parse(a.GetAttribute("maxlength")) }; break;
                case "Memo": attr = new MemoAttributeMetadata { MaxLength = int.Parse(a.GetAttribute("maxlength")) }; break;
                case "Integer": attr = new IntegerAttributeMetadata(); break;
                case "Decimal": attr = new DecimalAttributeMetadata(); break;
                case "Money": attr = new MoneyAttributeMetadata(); break;
                case "Boolean": attr = new BooleanAttributeMetadata(); break;
                case "DateTime": attr = new DateTimeAttributeMetadata(); break;
                case "Lookup": attr = new LookupAttributeMetadata { Targets = new[] { a.GetAttribute("target") } }; break;
                case "State": attr = new StateAttributeMetadata(); break;
                case "Status": attr = new StatusAttributeMetadata(); break;
                case "Uniqueidentifier": attr = new UniqueIdentifierAttributeMetadata(); break;
                case "Picklist":
                    OptionSetMetadata options = new OptionSetMetadata();
                    foreach (XmlElement o in a.SelectNodes("option")) options.Options.Add(new OptionMetadata(Text(o.GetAttribute("label")), int.Parse(o.GetAttribute("value"))));
                    attr = new PicklistAttributeMetadata { OptionSet = options };
                    break;
                default: throw new NotSupportedException("Attribute type " + type);
            }
            Set(attr, "LogicalName", name);
            Set(attr, "DisplayName", Text(a == null ? name : a.GetAttribute("displayname")));
            Set(attr, "AttributeType", (AttributeTypeCode?)Enum.Parse(typeof(AttributeTypeCode), type));
            Set(attr, "AttributeTypeName", typeof(AttributeTypeDisplayName).GetField(type + "Type", BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null));
            return attr;
        }

        EntityMetadata Metadata(string entity)
        {
            EntityMetadata meta;
            if (entity == null || !_metadata.TryGetValue(entity, out meta))
            {
                // Errors from this stub are plain Exception, not the FaultException of
                // OrganizationServiceFault that a server throws, so code that catches that type
                // does not see them.
                throw new Exception("Could not find an entity with name " + entity);
            }
            return meta;
        }

        AttributeMetadata Attribute(string entity, string name)
        {
            AttributeMetadata attr = Metadata(entity).Attributes.FirstOrDefault(a => a.LogicalName == name);
            if (attr == null)
            {
                throw new Exception("'" + entity + "' entity doesn't contain attribute with Name = '" + name + "'");
            }
            return attr;
        }

        #endregion

        #region Values

        static object Parse(AttributeMetadata attr, XmlElement f)
        {
            string text = f.InnerText;
            switch (attr.AttributeType.Value)
            {
                case AttributeTypeCode.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Decimal: return decimal.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Money: return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
                case AttributeTypeCode.Boolean: return text == "1" || string.Compare(text, "true", true) == 0;
                case AttributeTypeCode.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case AttributeTypeCode.Lookup: return new EntityReference(f.HasAttribute("entity") ? f.GetAttribute("entity") : ((LookupAttributeMetadata)attr).Targets[0], new Guid(text));
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status: return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
                case AttributeTypeCode.Uniqueidentifier: return new Guid(text);
                default: return text;
            }
        }

        static void Format(object value, XmlElement f)
        {
            if (value is EntityReference)
            {
                f.SetAttribute("entity", ((EntityReference)value).LogicalName);
                value = ((EntityReference)value).Id;
            }
            if (value is DateTime) value = ((DateTime)value).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            f.InnerText = Convert.ToString(Plain(value), CultureInfo.InvariantCulture);
        }

        /// <summary>A stored value as CRM compares it: a lookup by its id, an option by its number.</summary>
        static object Plain(object value)
        {
            if (value is EntityReference) return ((EntityReference)value).Id;
            if (value is OptionSetValue) return ((OptionSetValue)value).Value;
            if (value is Money) return ((Money)value).Value;
            if (value is bool) return (bool)value ? 1 : 0;
            return value;
        }

        /// <summary>The value written to an attribute, in the attribute's own type.</summary>
        object Store(string entity, string name, object value)
        {
            if (value == null) return null;
            XmlElement f = _doc.CreateElement("field");
            Format(value, f);
            return Parse(Attribute(entity, name), f);
        }

        static int Compare(object stored, object given)
        {
            object s = Plain(stored);
            object g = Plain(given);
            if (s == null || g == null) return (s == null ? 0 : 1) - (g == null ? 0 : 1);
            if (s is Guid) return ((Guid)s).CompareTo(g is Guid ? (Guid)g : new Guid(g.ToString()));
            if (s is int && g is string && string.Compare((string)g, "true", true) == 0) g = 1;
            if (s is int && g is string && string.Compare((string)g, "false", true) == 0) g = 0;
            if (s is int || s is decimal) return Convert.ToDecimal(s).CompareTo(Convert.ToDecimal(g, CultureInfo.InvariantCulture));
            if (s is DateTime) return ((DateTime)s).CompareTo(g is DateTime ? ((DateTime)g).ToUniversalTime() : DateTime.Parse(g.ToString(), CultureInfo.InvariantCulture).ToUniversalTime());
            return string.Compare(s.ToString(), g.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        static Entity Copy(Entity record, ColumnSet columns)
        {
            Entity copy = new Entity(record.LogicalName, record.Id);
            foreach (var attr in record.Attributes)
            {
                if (columns != null && !columns.AllColumns && !columns.Columns.Contains(attr.Key) && attr.Key != record.LogicalName + "id") continue;
                object v = attr.Value;
                if (v is EntityReference) v = new EntityReference(((EntityReference)v).LogicalName, ((EntityReference)v).Id);
                else if (v is OptionSetValue) v = new OptionSetValue(((OptionSetValue)v).Value);
                else if (v is Money) v = new Money(((Money)v).Value);
                copy[attr.Key] = v;
            }
            return copy;
        }

        #endregion

        #region Queries

        bool Match(Entity record, FilterExpression filter)
        {
            if (filter == null) return true;
            List<bool> results = new List<bool>();
            foreach (ConditionExpression c in filter.Conditions) results.Add(Match(record, c));
            foreach (FilterExpression f in filter.Filters) results.Add(Match(record, f));
            return filter.FilterOperator == LogicalOperator.Or ? results.Count == 0 || results.Contains(true) : !results.Contains(false);
        }

        bool Match(Entity record, ConditionExpression c)
        {
            Attribute(record.LogicalName, c.AttributeName);
            object value = record.Contains(c.AttributeName) ? record[c.AttributeName] : null;
            // Only the Null, Equal, EqualUserId and Like operators are handled here; any other
            // throws NotSupportedException, where a server supports many more.
            switch (c.Operator)
            {
                case ConditionOperator.Null: return value == null;
                case ConditionOperator.Equal: return value != null && Compare(value, c.Values[0]) == 0;
                case ConditionOperator.EqualUserId: return value != null && Compare(value, UserId) == 0;
                case ConditionOperator.Like:
                    // Only % is a wildcard here; in a server's Like, _ matches one character and
                    // brackets give a set, but here both match themselves.
                    string pattern = "^" + Regex.Escape(c.Values[0].ToString()).Replace("%", ".*") + "$";
                    return value != null && Regex.IsMatch(Plain(value).ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                default: throw new NotSupportedException("Condition operator " + c.Operator);
            }
        }

        /// <summary>
        /// Link entities act only as an inner-join filter here: a left outer link still drops
        /// records with no match, and no link columns come back as aliased values, as they do from
        /// a server.
        /// </summary>
        bool Match(Entity record, LinkEntity link)
        {
            object from = record.Contains(link.LinkFromAttributeName) ? record[link.LinkFromAttributeName] : null;
            return from != null && _records.Any(r => r.LogicalName == link.LinkToEntityName
                && r.Contains(link.LinkToAttributeName) && Compare(r[link.LinkToAttributeName], from) == 0
                && Match(r, link.LinkCriteria) && link.LinkEntities.All(l => Match(r, l)));
        }

        EntityCollection Query(QueryExpression query)
        {
            Metadata(query.EntityName);
            IEnumerable<Entity> found = _records.Where(r => r.LogicalName == query.EntityName && Match(r, query.Criteria) && query.LinkEntities.All(l => Match(r, l)));
            IOrderedEnumerable<Entity> ordered = null;
            foreach (OrderExpression order in query.Orders)
            {
                Func<Entity, object> key = r => r.Contains(order.AttributeName) ? r[order.AttributeName] : null;
                var comparer = Comparer<object>.Create(Compare);
                if (ordered == null) ordered = order.OrderType == OrderType.Ascending ? found.OrderBy(key, comparer) : found.OrderByDescending(key, comparer);
                else ordered = order.OrderType == OrderType.Ascending ? ordered.ThenBy(key, comparer) : ordered.ThenByDescending(key, comparer);
            }
            // TopCount and Distinct of the query are not read here, unlike on a server.
            List<Entity> all = (ordered ?? found).ToList();
            // No paging cookie is set or read: pages are cut by PageNumber alone, where a server
            // returns a paging cookie for the next page.
            EntityCollection result = new EntityCollection { EntityName = query.EntityName, TotalRecordCount = -1 };
            int size = query.PageInfo != null && query.PageInfo.Count > 0 ? query.PageInfo.Count : PageSize;
            int skip = (Math.Max(query.PageInfo != null ? query.PageInfo.PageNumber : 1, 1) - 1) * size;
            IEnumerable<Entity> page = all.Skip(skip).Take(size);
            result.MoreRecords = all.Count > skip + size;
            if (query.PageInfo != null && query.PageInfo.ReturnTotalRecordCount) result.TotalRecordCount = all.Count;
            result.Entities.AddRange(page.Select(r => Copy(r, query.ColumnSet)));
            return result;
        }

        #endregion

        #region IOrganizationService

        Entity Find(string entity, Guid id)
        {
            Metadata(entity);
            Entity record = _records.FirstOrDefault(r => r.LogicalName == entity && r.Id == id);
            if (record == null) throw new Exception(entity + " With Id = " + id + " Does Not Exist");
            return record;
        }

        void Write(Entity record, Entity changes)
        {
            foreach (var attr in changes.Attributes)
            {
                if (attr.Key == record.LogicalName + "id") continue;
                object value = Store(record.LogicalName, attr.Key, attr.Value);
                if (value == null) record.Attributes.Remove(attr.Key); else record[attr.Key] = value;
            }
            record["modifiedon"] = DateTime.UtcNow;
        }

        void Save()
        {
            foreach (XmlElement r in Root.SelectNodes("record")) Root.RemoveChild(r);
            foreach (Entity record in _records)
            {
                XmlElement r = _doc.CreateElement("record");
                r.SetAttribute("entity", record.LogicalName);
                r.SetAttribute("id", record.Id.ToString());
                foreach (var attr in record.Attributes)
                {
                    if (attr.Key == record.LogicalName + "id") continue;
                    XmlElement f = _doc.CreateElement("field");
                    f.SetAttribute("name", attr.Key);
                    Format(attr.Value, f);
                    r.AppendChild(f);
                }
                Root.AppendChild(r);
            }
            // Written beside the file and then put in its place, so that the Tools page stand-in,
            // which reads the file, never sees half of it.
            string temp = _path + ".tmp";
            _doc.Save(temp);
            File.Replace(temp, _path, null);
        }

        public Guid Create(Entity entity)
        {
            Metadata(entity.LogicalName);
            // An id already in use is not checked, so a second record with the same id is added,
            // where a server refuses the create.
            Guid id = entity.Id;
            if (id == Guid.Empty && entity.Contains(entity.LogicalName + "id")) id = (Guid)entity[entity.LogicalName + "id"];
            if (id == Guid.Empty) id = Guid.NewGuid();
            Entity record = new Entity(entity.LogicalName, id);
            record[entity.LogicalName + "id"] = id;
            record["createdon"] = DateTime.UtcNow;
            record["statecode"] = new OptionSetValue(0);
            record["statuscode"] = new OptionSetValue(1);
            // As in CRM, a two-option attribute that is not given takes its default, false.
            foreach (AttributeMetadata attr in Metadata(entity.LogicalName).Attributes.Where(a => a.AttributeType == AttributeTypeCode.Boolean)) record[attr.LogicalName] = false;
            Write(record, entity);
            _records.Add(record);
            Save();
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Write(Find(entity.LogicalName, entity.Id), entity);
            Save();
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only a QueryExpression is accepted; a FetchExpression or QueryByAttribute fails the
            // cast, though a server takes both.
            return Query((QueryExpression)query);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response;
            if (request is RetrieveMultipleRequest)
            {
                response = new RetrieveMultipleResponse();
                response.Results["EntityCollection"] = RetrieveMultiple(((RetrieveMultipleRequest)request).Query);
            }
            else if (request is RetrieveEntityRequest)
            {
                response = new RetrieveEntityResponse();
                // Full metadata is returned whatever EntityFilters asks for, here and for all
                // entities below, where a server leaves out the parts that were not asked for.
                response.Results["EntityMetadata"] = Metadata(((RetrieveEntityRequest)request).LogicalName);
            }
            else if (request is RetrieveAttributeRequest)
            {
                response = new RetrieveAttributeResponse();
                response.Results["AttributeMetadata"] = Attribute(((RetrieveAttributeRequest)request).EntityLogicalName, ((RetrieveAttributeRequest)request).LogicalName);
            }
            else if (request is RetrieveAllEntitiesRequest)
            {
                response = new RetrieveAllEntitiesResponse();
                response.Results["EntityMetadata"] = _metadata.Values.ToArray();
            }
            else if (request is RetrieveVersionRequest)
            {
                response = new RetrieveVersionResponse();
                response.Results["Version"] = Root.GetAttribute("version");
            }
            else if (request is WhoAmIRequest)
            {
                response = new WhoAmIResponse();
                response.Results["UserId"] = UserId;
            }
            else if (request is SetStateRequest)
            {
                SetStateRequest state = (SetStateRequest)request;
                Entity changes = new Entity(state.EntityMoniker.LogicalName, state.EntityMoniker.Id);
                changes["statecode"] = state.State;
                // The state and status are not checked against each other here, unlike on a
                // server.
                changes["statuscode"] = state.Status;
                Update(changes);
                response = new SetStateResponse();
            }
            else
            {
                throw new NotSupportedException("Request " + request.RequestName);
            }
            return response;
        }

        public void Delete(string entityName, Guid id)
        {
            // Delete, Associate and Disassociate always throw here, where a server carries them
            // out.
            throw new NotSupportedException("Delete");
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate");
        }

        #endregion
    }
}
