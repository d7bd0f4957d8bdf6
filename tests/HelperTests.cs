/*
 * Tests the query, setting, role, privilege, state, metadata and text helpers of
 * BRIDEVIKCommonTools and BRIDEVIKContext against a copy of the sample organization file. xUnit
 * builds a new instance for each test, so each test gets its own Session and its own Organization
 * service over that copy, signed in with client-secret credentials. Dispose deletes the copy
 * afterwards. Changes that one test makes, such as deactivating a record, therefore never reach
 * another test. The harness's assembly attribute runs the tests one at a time, because they share
 * environment variables and the registry branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader;
using Xunit;

namespace DocumentUploader.Tests
{
    /// <summary>The helpers of BRIDEVIKCommonTools and BRIDEVIKContext on the stand-in organization.</summary>
    public class HelperTests : IDisposable
    {
        /// <summary>
        /// Built before the constructor body runs, so OrganizationPath already points to a fresh
        /// copy of the sample file when the service opens it.
        /// </summary>
        readonly Session session = new Session();
        readonly Organization service;
        static readonly Guid Uploader = new Guid("e45b16f6-7b1e-54d9-9343-b100b86a520a");

        public HelperTests()
        {
            // The service reads and writes only this session's file, so records changed here stay
            // local to the test.
            service = new Organization(session.OrganizationPath);
            service.SignIn("ClientSecret", "6f1c2b9e-0d4a-4c3e-9a51-2b7d8e4f1a20", "sample-secret");
        }

        public void Dispose()
        {
            session.Dispose();
        }

        /// <summary>
        /// Finds the one record whose attribute equals value. Single throws on zero or several
        /// matches, so the lookup values must be unique in the sample data. The explicit null for
        /// the state argument also lets deactivated records be found.
        /// </summary>
        Guid Id(string entity, string attribute, string value)
        {
            return BRIDEVIKCommonTools.GetEntities(service, entity, new[] { new[] { attribute, value } }, null, null, null).Single().Id;
        }

        static List<string> Names(IEnumerable<Entity> entities, string attribute = "bridevik_name")
        {
            return entities.Select(e => (string)e[attribute]).ToList();
        }

        [Fact]
        public void GetEntities_TurnsItsRowsIntoConditionsOrdersAndPages()
        {
            string[] name = { "bridevik_name" };
            string[][] byName = { new[] { "bridevik_name", "1" } };
            // A two-element condition row is an equality test.
            Assert.Equal(new[] { "City Library" }, Names(BRIDEVIKCommonTools.GetEntities(service, "bridevik_project", new[] { new[] { "bridevik_number", "P-002" } }, name)));
            Assert.Equal(new[] { "Harbour Bridge", "Harbour Tunnel" }, Names(BRIDEVIKCommonTools.GetEntities(service, "bridevik_project", new[] { new[] { "bridevik_name", "%HARBOUR%", "like" } }, name, byName)));
            // A padded, upper-case-free " desc " still reverses the order, so Tunnel now comes
            // first.
            Assert.Equal(new[] { "Harbour Tunnel", "Harbour Bridge" }, Names(BRIDEVIKCommonTools.GetEntities(service, "bridevik_project", new[] { new[] { "bridevik_name", "harbour%", "LIKE" } }, name, new[] { new[] { "bridevik_name", " desc " } })));
            // A null value means "is null"; "" means empty or null.
            Assert.Equal(new[] { "D-101 Sections", "D-102 Details" }, Names(BRIDEVIKCommonTools.GetEntities(service, "bridevik_drawing", new[] { new[] { "bridevik_phaseid", null } }, name, byName)));
            Assert.Equal(new[] { "D-102 Details" }, Names(BRIDEVIKCommonTools.GetEntities(service, "bridevik_drawing", new[] { new[] { "bridevik_revision", "" } }, name)));

            // State 0 by default; users are filtered on isdisabled.
            BRIDEVIKCommonTools.DeactivateRecord(service, "bridevik_project", Id("bridevik_project", "bridevik_number", "P-003").ToString());
            // With one of three projects deactivated, the default state filter of 0 leaves two
            // projects. Passing null for the state on the next line drops the filter and returns
            // all three.
            Assert.Equal(2, BRIDEVIKCommonTools.GetEntities(service, "bridevik_project").Count);
            Assert.Equal(3, BRIDEVIKCommonTools.GetEntities(service, "bridevik_project", null, null, null, null).Count);
            // For systemuser, 1 is expected to return only the disabled sample user.
            Assert.Equal(new[] { "Former Employee" }, Names(BRIDEVIKCommonTools.GetEntities(service, "systemuser", null, new[] { "fullname" }, null, 1), "fullname"));

            // Three drawings, two per page: page 2 holds only the third name.
            // ReturnTotalRecordCount still reports all 3.
            PagingInfo page = new PagingInfo { Count = 2, PageNumber = 2, ReturnTotalRecordCount = true };
            // When paging info is passed, the call returns the EntityCollection rather than a
            // list, so the total count can be read from it.
            EntityCollection second = BRIDEVIKCommonTools.GetEntities(service, "bridevik_drawing", null, name, byName, 0, false, page);
            Assert.Equal(new[] { "D-102 Details" }, Names(second.Entities));
            Assert.Equal(3, second.TotalRecordCount);
            // An empty entity name yields an empty collection instead of an exception.
            Assert.Empty(BRIDEVIKCommonTools.GetEntities(service, "", null, null, null, 0, false, null).Entities);
            // Without paging info every page of the server is read.
            service.PageSize = 2;
            // A page size of 2 splits the three drawings over two server pages, so a count of 3
            // shows that the second page was fetched.
            Assert.Equal(3, BRIDEVIKCommonTools.GetEntities(service, "bridevik_drawing", null, name, byName, 0).Count);

            Guid d101 = Id("bridevik_drawing", "bridevik_number", "D-101");
            // The id is given in braces and upper case, and the record is still expected to be
            // found.
            Assert.Equal("D-101 Sections", BRIDEVIKCommonTools.GetEntityById(service, "bridevik_drawing", "{" + d101.ToString().ToUpper() + "}")["bridevik_name"]);
            // With no id, the single settings record is expected back.
            Assert.Equal("BRIDEVIK Settings", BRIDEVIKCommonTools.GetEntityById(service, "bridevik_setting")["bridevik_name"]);
            // An unknown id gives null, not an exception.
            Assert.Null(BRIDEVIKCommonTools.GetEntityById(service, "bridevik_drawing", Guid.NewGuid().ToString()));
        }

        [Fact]
        public void GetBRIDEVIKSetting_TakesTheAttributeThenTheXmlSettingThenTheDefault()
        {
            Entity setting = BRIDEVIKCommonTools.GetEntityById(service, "bridevik_setting");
            // Found as a plain attribute of the settings record.
            Assert.Equal("sample-token", BRIDEVIKCommonTools.GetBRIDEVIKSetting(service, setting, "bridevik_token", "none"));
            // Not an attribute: it comes from the XML in bridevik_settings, as the next two lines
            // show by breaking that XML.
            Assert.Equal("http://127.0.0.1:8765/", BRIDEVIKCommonTools.GetBRIDEVIKSetting(service, setting, "bridevik_http_url", "none"));
            Assert.Equal("none", BRIDEVIKCommonTools.GetBRIDEVIKSetting(service, setting, "bridevik_missing", "none"));
            // The change is made only to this local entity and is never saved. Malformed XML makes
            // the lookup fall back to the default instead of throwing.
            setting["bridevik_settings"] = "<not xml";
            Assert.Equal("none", BRIDEVIKCommonTools.GetBRIDEVIKSetting(service, setting, "bridevik_http_url", "none"));
        }

        [Fact]
        public void Roles_AreTheCallingUsersSortedByName_AndMatchedWithCaseIgnored()
        {
            // Roles are sorted by name. The next line shows matching that ignores case.
            Assert.Equal(new[] { "Drawing Manager", "System Administrator" }, BRIDEVIKCommonTools.GetCurrentUserRoles(service));
            Assert.True(BRIDEVIKCommonTools.UserHasRole(service, "system administrator"));
            Assert.False(BRIDEVIKCommonTools.UserHasRole(service, "Salesperson"));
            Assert.Equal(Uploader.ToString(), BRIDEVIKCommonTools.GetCrmUserId(service));
        }

        [Fact]
        public void Privileges_AreThoseOfTheUsersRoles()
        {
            string alex = Id("systemuser", "fullname", "Alex Doe").ToString();
            // The uploader's roles grant write access to drawings. The second sample user may only
            // read them.
            Assert.True(BRIDEVIKCommonTools.CheckIfUserHasPrivilege(service, Uploader.ToString(), "prvWritebridevik_drawing"));
            Assert.True(BRIDEVIKCommonTools.CheckIfUserHasPrivilege(service, alex, "prvReadbridevik_drawing"));
            Assert.False(BRIDEVIKCommonTools.CheckIfUserHasPrivilege(service, alex, "prvWritebridevik_drawing"));
        }

        /// <summary>The context CRM's plug-in pipeline hands a plug-in.</summary>
        class PluginContext : IPluginExecutionContext
        {
            /// <summary>
            /// Plain settable properties, so a test sets only what BRIDEVIKContext reads. The rest
            /// keep their defaults: null, zero, false or Guid.Empty.
            /// </summary>
            public int Stage { get; set; }
            public IPluginExecutionContext ParentContext { get; set; }
            public int Mode { get; set; }
            public int IsolationMode { get; set; }
            public int Depth { get; set; }
            public string MessageName { get; set; }
            public string PrimaryEntityName { get; set; }
            public Guid? RequestId { get; set; }
            public string SecondaryEntityName { get; set; }
            public ParameterCollection InputParameters { get; set; }
            public ParameterCollection OutputParameters { get; set; }
            public ParameterCollection SharedVariables { get; set; }
            public Guid UserId { get; set; }
            public Guid InitiatingUserId { get; set; }
            public Guid BusinessUnitId { get; set; }
            public Guid OrganizationId { get; set; }
            public string OrganizationName { get; set; }
            public Guid PrimaryEntityId { get; set; }
            public EntityImageCollection PreEntityImages { get; set; }
            public EntityImageCollection PostEntityImages { get; set; }
            public EntityReference OwningExtension { get; set; }
            public Guid CorrelationId { get; set; }
            public bool IsExecutingOffline { get; set; }
            public bool IsOfflinePlayback { get; set; }
            public bool IsInTransaction { get; set; }
            public Guid OperationId { get; set; }
            public DateTime OperationCreatedOn { get; set; }
        }

        [Fact]
        public void DashboardRights_NeedEveryListedPrivilege_ThroughTheContextOfAPlugIn()
        {
            Guid org = Guid.NewGuid();
            BRIDEVIKContext context = new BRIDEVIKContext(service, new PluginContext { InitiatingUserId = Uploader, OrganizationId = org, OrganizationName = "bridevik-sample" });
            Assert.Equal("uploader@bridevik.example", context._Domainname);
            Assert.True(context._isUserAdmin);
            Assert.Equal("BRIDEVIK Settings", context._bridevikSettings["bridevik_name"]);
            // The random organization id comes back as its string form.
            Assert.Equal(org.ToString(), context._organizationId);
            // Built from the organization name with hyphens turned into underscores and "_MSCRM"
            // appended: bridevik-sample becomes bridevik_sample_MSCRM.
            Assert.Equal("Data Source=localhost;Initial Catalog=bridevik_sample_MSCRM;Integrated Security=SSPI;Pooling=false", context._crmSQLConnectionString);
            Assert.True(BRIDEVIKCommonTools.CheckIfUserHasDashboardRights(context, "DrawingDashboard"));
            // A dashboard name with no entry is expected to pass, since there is no listed
            // privilege to miss.
            Assert.True(BRIDEVIKCommonTools.CheckIfUserHasDashboardRights(context, "NoSuchDashboard"));

            Guid alex = Id("systemuser", "fullname", "Alex Doe");
            // An offline context with OrganizationId left empty. Its connection string uses a
            // fixed catalog rather than the organization name.
            BRIDEVIKContext offline = new BRIDEVIKContext(service, new PluginContext { InitiatingUserId = alex, OrganizationName = "bridevik-sample", IsExecutingOffline = true });
            Assert.True(offline._isOffline);
            Assert.Equal("Data Source=localhost;Initial Catalog=MSCRM_MSDE;Integrated Security=SSPI;Pooling=false", offline._crmSQLConnectionString);
            Assert.False(BRIDEVIKCommonTools.CheckIfUserHasDashboardRights(offline, "DrawingDashboard"));
        }

        [Fact]
        public void RecordState_IsChangedBySetStateRequests()
        {
            string id = Id("bridevik_drawing", "bridevik_number", "D-101").ToString();
            BRIDEVIKCommonTools.DeactivateRecord(service, "bridevik_drawing", id);
            Entity drawing = service.Retrieve("bridevik_drawing", new Guid(id), new ColumnSet("statecode", "statuscode"));
            // Deactivating sets state 1 with status 2.
            Assert.Equal(new[] { 1, 2 }, new[] { ((OptionSetValue)drawing["statecode"]).Value, ((OptionSetValue)drawing["statuscode"]).Value });
            BRIDEVIKCommonTools.ActivateRecord(service, "bridevik_drawing", id);
            // A second Organization opened over the same file sees the change, so the service
            // writes its changes to the file rather than only keeping them in memory.
            Assert.Equal(0, ((OptionSetValue)new Organization(session.OrganizationPath).Retrieve("bridevik_drawing", new Guid(id), new ColumnSet("statecode"))["statecode"]).Value);
            // Any state and status pair can be set directly.
            BRIDEVIKCommonTools.ChangeRecordState(service, "bridevik_drawing", id, 1, 3);
            Assert.Equal(3, ((OptionSetValue)service.Retrieve("bridevik_drawing", new Guid(id), new ColumnSet("statuscode"))["statuscode"]).Value);
        }

        [Fact]
        public void TypeCodesAndLabels_ComeFromTheMetadata_WithTheirFallbacks()
        {
            string id = "", display = "", collection = "";
            // Returns the type code and fills the three ref strings with the metadata id, the
            // display name and the collection name.
            Assert.Equal(10010, BRIDEVIKCommonTools.GetEntityTypeCode(service, "bridevik_drawing", ref id, ref display, ref collection));
            Assert.Equal(new[] { "Drawing", "Drawings" }, new[] { display, collection });
            Assert.Equal(BRIDEVIKCommonTools.GetEntityMetadata(service, "bridevik_drawing").MetadataId.ToString(), id);
            // An unknown entity returns 0 and clears the id and the display name to "".
            Assert.Equal(0, BRIDEVIKCommonTools.GetEntityTypeCode(service, "no_such_entity", ref id, ref display, ref collection));
            Assert.Equal(new[] { "", "" }, new[] { id, display });
            Assert.Equal("bridevik_managed_document", BRIDEVIKCommonTools.GetEntityByTypeCode(service, 10020));
            Assert.Equal("", BRIDEVIKCommonTools.GetEntityByTypeCode(service, 77));

            // An empty Label and a null Label both give the fallback.
            Assert.Equal("fallback", BRIDEVIKCommonTools.GetCrmLabel(new Label(), "fallback"));
            Assert.Equal("fallback", BRIDEVIKCommonTools.GetCrmLabel(null, "fallback"));
            // The user's localized label is used when one is present.
            Assert.Equal("Zeichnung", BRIDEVIKCommonTools.GetCrmLabel(new Label(new LocalizedLabel("Zeichnung", 1031), new LocalizedLabel[0]), "fallback"));
            // Without one, the localized label is used, trimmed.
            Assert.Equal("Erster", BRIDEVIKCommonTools.GetCrmLabel(new Label { LocalizedLabels = { new LocalizedLabel(" Erster ", 1031) } }, "fallback"));
            Assert.Equal("", BRIDEVIKCommonTools.GetCrmLabel(BRIDEVIKCommonTools.GetEntityMetadata(service, "bridevik_drawing"), 3));
        }

        [Fact]
        public void Relationships_AreFoundByReferencingAttributeOrReferencedEntity()
        {
            EntityMetadata drawing = BRIDEVIKCommonTools.GetEntityMetadata(service, "bridevik_drawing");
            // The referencing attribute is matched with case ignored.
            Assert.Equal("bridevik_phase", BRIDEVIKCommonTools.GetOneToManyRelationshipMetadataByReferencingAttribute(drawing, "BRIDEVIK_PHASEID").ReferencedEntity);
            Assert.Null(BRIDEVIKCommonTools.GetOneToManyRelationshipMetadataByReferencingAttribute(drawing, "bridevik_title"));
            Assert.Equal(new[] { "bridevik_projectid" }, BRIDEVIKCommonTools.GetAllOneToManyRelationshipMetadataByReferencedEntity(drawing, "bridevik_project").Select(r => r.ReferencingAttribute));
            Assert.Equal("bridevik_phaseid", BRIDEVIKCommonTools.GetFirstOneToManyRelationshipMetadataByReferencedEntity(drawing, "bridevik_phase").ReferencingAttribute);
            Assert.Null(BRIDEVIKCommonTools.GetFirstOneToManyRelationshipMetadataByReferencedEntity(drawing, "bridevik_submittal"));
        }

        [Fact]
        public void EntityView_IsTheLatestDefaultOrNonDefaultView()
        {
            // The three-argument form is expected to pick the default view. The next line's extra
            // 0 selects the non-default one.
            Assert.Equal(Id("savedquery", "name", "All Drawings"), BRIDEVIKCommonTools.GetEntityView(service, 10010, 0).Id);
            Assert.Equal(Id("savedquery", "name", "Finalized Drawings"), BRIDEVIKCommonTools.GetEntityView(service, 10010, 0, 0).Id);
            // A view of another query type is expected to carry its fetchxml.
            Assert.Contains("<fetch", (string)BRIDEVIKCommonTools.GetEntityView(service, 10010, 64)["fetchxml"]);
            // An entity with no views gives null.
            Assert.Null(BRIDEVIKCommonTools.GetEntityView(service, 10020, 0));
        }

        [Fact]
        public void TextHelpers_CutToTheAttributesLength_AndEscapeXml()
        {
            AttributeMetadata scale = BRIDEVIKCommonTools.GetAttributeMetadata(service, "bridevik_drawing", "bridevik_scale");
            // The scale attribute holds 20 characters: the value is trimmed, cut to "1:100 at A1,
            // see not", and kept as is.
            Assert.Equal("1:100 at A1, see not", BRIDEVIKCommonTools.CheckStringAttributeLength(scale, "  1:100 at A1, see notes  "));
            // Cutting at 20 leaves "1:100 at A1," followed by eight spaces, and those are trimmed
            // away, so the text is trimmed after the cut as well as before.
            Assert.Equal("1:100 at A1,", BRIDEVIKCommonTools.CheckStringAttributeLength(scale, "1:100 at A1,         see notes"));
            Assert.Equal("1:50", BRIDEVIKCommonTools.CheckStringAttributeLength(scale, " 1:50 "));
            AttributeMetadata memo = BRIDEVIKCommonTools.GetAttributeMetadata(service, "bridevik_setting", "bridevik_settings");
            // A memo attribute is only trimmed.
            Assert.Equal("long text", BRIDEVIKCommonTools.CheckStringAttributeLength(memo, "long text "));
            // A non-string attribute gives "".
            Assert.Equal("", BRIDEVIKCommonTools.CheckStringAttributeLength(BRIDEVIKCommonTools.GetAttributeMetadata(service, "bridevik_drawing", "bridevik_date"), "2026-01-01"));
            Assert.Null(BRIDEVIKCommonTools.GetAttributeMetadata(service, "bridevik_drawing", "no_such_attribute"));

            // All five XML special characters are escaped, the ampersand included.
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;Tom &amp; Jerry&apos;s&lt;/a&gt;", BRIDEVIKCommonTools.StringToXMLAdjustment("<a href=\"x\">Tom & Jerry's</a>"));
            Assert.Equal("<a href=\"x\">Tom & Jerry's</a>", BRIDEVIKCommonTools.XMLToStringAdjustment("&lt;a href=&quot;x&quot;&gt;Tom &amp; Jerry&apos;s&lt;/a&gt;"));
            // Decoding undoes only one level: "&amp;lt;" becomes "&lt;", not "<".
            Assert.Equal("&lt;", BRIDEVIKCommonTools.XMLToStringAdjustment("&amp;lt;"));

            // The ordinal overload is case-sensitive, and an empty substring is always contained.
            Assert.True("Harbour Bridge".Contains("BRIDGE", StringComparison.OrdinalIgnoreCase));
            Assert.False("Harbour Bridge".Contains("BRIDGE", StringComparison.Ordinal));
            Assert.True("Harbour Bridge".Contains("", StringComparison.Ordinal));
        }
    }
}
