/*
 * Checks, with no server, the rules under the jobs and cmdlets. WIQL text and JSON patch
 * operations are built from a small in-memory field catalog, and an attachment relation is looked
 * up on a work item. It also checks the order and messages of the three connection checks:
 * designer properties through DiscoveryGateway, ConnectionProperties through a command processor,
 * and the cmdlet's hashtable through DevOpsCommandBase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands;
using Evmeto.Azure.DevOps.Commands.Domain;
using Evmeto.Azure.DevOps.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Xunit;
using static Evmeto.Azure.DevOps.Tests.ServerFixture;

namespace Evmeto.Azure.DevOps.Tests
{
    /// <summary>
    /// The rules the jobs rest on: query and patch building, attachment lookup, connection checks.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Field catalog keyed by reference name, with one entry per FieldType the builders convert
        /// for; Not.A.Field and Unknown]Field below are left out on purpose.
        /// </summary>
        private static readonly Dictionary<string, WorkItemField> Fields = new[]
        {
            ("System.Title", FieldType.String), ("Custom.Blocked", FieldType.Boolean), ("System.CreatedDate", FieldType.DateTime),
            ("System.Id", FieldType.Integer), ("Work", FieldType.Double), ("Custom.ExternalId", FieldType.Guid), ("Rank", FieldType.PicklistInteger)
        }.ToDictionary(f => f.Item1, f => new WorkItemField { ReferenceName = f.Item1, Type = f.Item2 });

        [Fact]
        public void QueryBuilderWritesEachOperatorJoinedByWhereAndAnd()
        {
            // Every FilterOperator name in the enum's value order, so a new operator fails this
            // test until the expected string is extended.
            var operators = Enum.GetNames(typeof(FilterOperator));

            var query = QueryBuilder.Build(operators.Select(o => Filter("System.Id", o, "7")).ToArray(), Fields);

            // System.Id is an Integer field, so 7 goes out unquoted. The last two names map to >
            // and < again, the same symbols that After and LessThan produce in the next test.
            Assert.Equal("Select * From WorkItems Where [System.Id] = 7 AND [System.Id] <> 7 AND [System.Id] > 7 AND [System.Id] >= 7 AND [System.Id] < 7 " +
                         "AND [System.Id] <= 7 AND [System.Id] Contains 7 AND [System.Id] NOT CONTAINS 7 AND [System.Id] > 7 AND [System.Id] < 7", query);
            // With no filters, the Where clause is dropped rather than left empty.
            Assert.Equal("Select * From WorkItems", QueryBuilder.Build(new PSObject[0], Fields));
        }

        [Fact]
        public void QueryBuilderWritesValuesByFieldType()
        {
            var externalId = Guid.NewGuid();
            var filters = new[]
            {
                Filter("System.Title", "Equal", "O'Brien"), Filter("Custom.Blocked", "Equal", "true"),
                Filter("System.CreatedDate", "After", new DateTime(2020, 1, 2, 8, 0, 0, DateTimeKind.Utc)), Filter("System.CreatedDate", "Equal", ""),
                Filter("System.Id", "Equal", null), Filter("Work", "LessThan", 2.5), Filter("Work", "Equal", ""),
                Filter("Custom.ExternalId", "Equal", externalId.ToString()), Filter("Unknown]Field", "Equal", 5)
            };

            var query = QueryBuilder.Build(filters, Fields);

            // Strings are quoted with each apostrophe doubled, booleans come out as an unquoted
            // True, dates are quoted in round-trip ISO 8601 form, doubles are unquoted and GUIDs
            // quoted. An empty or null value becomes '' whatever the type, and an unlisted field
            // loses its ] and has its value quoted as text.
            Assert.Equal("Select * From WorkItems Where [System.Title] = 'O''Brien' AND [Custom.Blocked] = True AND [System.CreatedDate] > '2020-01-02T08:00:00.0000000Z' " +
                         $"AND [System.CreatedDate] = '' AND [System.Id] = '' AND [Work] < 2.5 AND [Work] = '' AND [Custom.ExternalId] = '{externalId}' AND [UnknownField] = '5'", query);
        }

        [Fact]
        public void PatchDocumentSkipsNullOnNewRemovesItOnUpdateAndConvertsPerFieldType()
        {
            var externalId = Guid.NewGuid();
            var created = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var values = new Hashtable
            {
                ["System.Title"] = 42, ["Custom.Blocked"] = "true", ["System.CreatedDate"] = created, ["System.Id"] = "5", ["Work"] = "2.5",
                ["Custom.ExternalId"] = externalId.ToString(), ["Rank"] = PSObject.AsPSObject(3), ["Not.A.Field"] = "x"
            };
            var withNulls = new Hashtable { ["System.Title"] = null, ["Work"] = DBNull.Value };
            var builder = new WorkItemPatchDocumentBuilder();

            // Keyed by path, which is /fields/ plus the reference name, so each value can be found
            // whatever the Hashtable's enumeration order.
            var newItemOperations = builder.CreateForNewWorkItem(Fields, values).ToDictionary(o => o.Path);
            var updated = builder.CreateForUpdateWorkItem(Fields, withNulls);

            // Traced conversions: 42 on a String field becomes "42", "true" becomes true, "5"
            // becomes the int 5, and "2.5" becomes the double 2.5. The GUID text becomes a Guid,
            // and the PSObject around 3 is unwrapped to 3.
            Assert.Equal(new object[] { "42", true, created, 5, 2.5, externalId, 3 },
                new[] { "System.Title", "Custom.Blocked", "System.CreatedDate", "System.Id", "Work", "Custom.ExternalId", "Rank" }.Select(f => newItemOperations["/fields/" + f].Value));
            // Eight entries went in, but Not.A.Field is not in the catalog and produces no
            // operation.
            Assert.Equal(7, newItemOperations.Count);
            Assert.All(newItemOperations.Values, o => Assert.Equal(Operation.Add, o.Operation));
            // On a new item, null and DBNull.Value both mean no value, so nothing is added.
            Assert.Empty(builder.CreateForNewWorkItem(Fields, withNulls));
            // On an update, the same two values become Remove operations with a null value; the
            // sort by path is needed because Hashtable order is not defined.
            Assert.Equal(new[] { ("/fields/System.Title", Operation.Remove, (object)null), ("/fields/Work", Operation.Remove, null) },
                updated.Select(o => (o.Path, o.Operation, o.Value)).OrderBy(o => o.Path));
        }

        [Fact]
        public void FindAttachmentMatchesOnlyAttachedFilesByTheIdAtTheEndOfTheUrl()
        {
            var id = Guid.NewGuid();
            var workItem = new WorkItem
            {
                Relations = new List<WorkItemRelation>
                {
                    new WorkItemRelation { Rel = "ArtifactLink", Url = "http://server/_apis/wit/attachments/" + id },
                    new WorkItemRelation { Rel = "AttachedFile", Url = "http://server/_apis/wit/attachments/" + id + "/" },
                    new WorkItemRelation { Rel = "attachedfile", Url = "http://server/_apis/wit/attachments/" + id }
                }
            };

            // The relation with the lowercase rel is the one returned, not the relation whose URL
            // ends in a slash and not the ArtifactLink.
            Assert.Same(workItem.Relations[2], workItem.FindAttachment(id));
            Assert.Null(workItem.FindAttachment(Guid.NewGuid()));
            Assert.Null(new WorkItem().FindAttachment(id));
            // FindAttachment is called as an extension method, so a null work item reaches it and
            // is rejected.
            Assert.Throws<ArgumentNullException>(() => ((WorkItem)null).FindAttachment(id));
        }

        [Fact]
        public void DiscoveryGatewayChecksTheConnectionPropertiesInOrder()
        {
            // Returns the message of whatever exception client creation throws for designer
            // properties built from key, value pairs.
            string Error(params string[] keyValues) => Assert.ThrowsAny<Exception>(() => DiscoveryGateway.CreateDevOpsClient(Properties(keyValues))).Message;
            // A complete Basic configuration on a /tfs URL in which only the type varies, used to
            // read back the client's WebServiceType.
            WebServiceType Type(string type) => ((DevOpsClient)DiscoveryGateway.CreateDevOpsClient(Properties("AuthenticationType", "Basic", "WebServiceType", type, "WebServiceUrl", "http://127.0.0.1/tfs", "Username", "u", "Password", "p"))).WebServiceType;

            // Missing values are reported one at a time, in this order: AuthenticationType,
            // WebServiceType, WebServiceUrl, then the credentials the authentication type needs.
            Assert.Equal("Design error. You must provide a value for the configuration field 'AuthenticationType'", Error());
            Assert.Equal("Design error. You must provide a value for the configuration field 'WebServiceType'", Error("AuthenticationType", "Basic"));
            Assert.Equal("Design error. You must provide a value for the configuration field 'WebServiceUrl'", Error("AuthenticationType", "Basic", "WebServiceType", "TFS"));
            // Windows authentication still asks for a Username here.
            Assert.Equal("Design error. You must provide a value for the configuration field 'Username'", Error("AuthenticationType", "Windows", "WebServiceType", "TFS", "WebServiceUrl", "http://h"));
            Assert.Equal("Design error. You must provide a value for the configuration field 'Password'", Error("AuthenticationType", "Basic", "WebServiceType", "TFS", "WebServiceUrl", "http://h", "Username", "u"));
            Assert.Equal("Design error. You must provide a value for the configuration field 'PersonalAccessToken'", Error("AuthenticationType", "Personal Access Token", "WebServiceType", "TFS", "WebServiceUrl", "http://h"));
            // Once all required values are present, a URL ending in /tfs with type DevOps is
            // refused with a pointer to TFS.
            Assert.Equal("Invalid Web Service Type. The specified URL is for TFS. Please specify TFS for Web Service Type.", Error("AuthenticationType", "Personal Access Token", "WebServiceType", "DevOps", "WebServiceUrl", "http://h/tfs", "PersonalAccessToken", "t"));
            Assert.Equal("Invalid Web Service Type. Valid options are DevOps or TFS.", Error("AuthenticationType", "Personal Access Token", "WebServiceType", "Azure", "WebServiceUrl", "http://h", "PersonalAccessToken", "t"));
            // Kerberos passes the presence checks for type and URL but is refused by value before
            // any credential is asked for.
            Assert.Equal("Invalid Authentication Type. Valid options are Windows, Basic or Personal Access Token.", Error("AuthenticationType", "Kerberos", "WebServiceType", "DevOps", "WebServiceUrl", "http://h"));
#pragma warning disable CS0612
            // The designer accepts both TFS and DevOps Server and maps them to separate enum
            // members.
            Assert.Equal(new[] { WebServiceType.Tfs, WebServiceType.DevOpsServer }, new[] { Type("TFS"), Type("DevOps Server") });
#pragma warning restore CS0612
            Assert.Equal(WebServiceType.DevOps, ((DevOpsClient)DiscoveryGateway.CreateDevOpsClient(Properties("AuthenticationType", "Personal Access Token", "WebServiceType", "DevOps", "WebServiceUrl", "http://h/org", "PersonalAccessToken", "t"))).WebServiceType);
        }

        [Fact]
        public void CommandProcessorBaseMapsTheServiceTypeAndRefusesUnknownTypes()
        {
            // Fills in every credential, so only the authentication type, service type and URL
            // decide what ClientProbe.Create does.
            IDevOpsClient Create(string authentication, string type, string url = "http://127.0.0.1/tfs") => new ClientProbe
            {
                ConnectionProperties = new ConnectionProperties { AuthenticationType = authentication, WebServiceType = type, WebServiceUrl = url, UserName = "u", Password = "p", PersonalAccessToken = "t" }
            }.Create();

#pragma warning disable CS0612
            Assert.Equal(new[] { WebServiceType.Tfs, WebServiceType.DevOpsServer, WebServiceType.DevOps },
                new[] { Create("Windows", "TFS"), Create("Basic", "DevOps Server"), Create("Personal Access Token", "DevOps", "http://127.0.0.1/org") }.Select(c => ((DevOpsClient)c).WebServiceType));
#pragma warning restore CS0612
            // The same /tfs URL check as on the designer path, raised here as a PowerShell
            // RuntimeException.
            Assert.Equal("Invalid Web Service Type. The specified URL is for TFS. Please specify TFS for Web Service Type.", Assert.Throws<RuntimeException>(() => Create("Basic", "DevOps")).Message);
            // Type names must match with their exact casing, so devops is refused; this path's
            // message also lists DevOps Server.
            Assert.Equal("Invalid Web Service Type. Valid options are DevOps, DevOps Server or TFS.", Assert.Throws<RuntimeException>(() => Create("Basic", "devops")).Message);
            // Only the full phrase Personal Access Token is accepted, not the abbreviation.
            Assert.Equal("Invalid Authentication Type. Valid options are Windows, Basic or Personal Access Token.", Assert.Throws<RuntimeException>(() => Create("PAT", "TFS")).Message);
        }

        [Fact]
        public void CmdletConnectionTableNeedsCredentialsOnlyForItsAuthenticationType()
        {
            // Runs the cmdlet-side reader on a raw hashtable and returns the ConnectionException
            // message.
            string Error(Hashtable connection) => Assert.Throws<ConnectionException>(() => new ConnectionProbe().Read(connection)).Message;
            Hashtable Connection(string authentication) => new Hashtable { ["AuthenticationType"] = authentication, ["WebServiceType"] = "TFS", ["WebServiceUrl"] = "http://h/tfs" };

            var token = Connection("Personal Access Token");
            token["PersonalAccessToken"] = "t";
            var basic = Connection("Basic");
            basic["Username"] = "u";

            // Cmdlet messages name the property in the connection and carry no Design error
            // prefix.
            Assert.Equal("You must provide a value for the 'AuthenticationType' property in your connection.", Error(new Hashtable()));
            Assert.Equal("You must provide a value for the 'WebServiceUrl' property in your connection.", Error(new Hashtable { ["AuthenticationType"] = "Basic", ["WebServiceType"] = "TFS" }));
            Assert.Equal("You must provide a value for the 'Username' property in your connection.", Error(Connection("Windows")));
            Assert.Equal("You must provide a value for the 'Password' property in your connection.", Error(basic));
            Assert.Equal("You must provide a value for the 'PersonalAccessToken' property in your connection.", Error(Connection("Personal Access Token")));
            var properties = new ConnectionProbe().Read(token);
            // With a token connection, the unused UserName comes back null.
            Assert.Equal(("Personal Access Token", "TFS", "http://h/tfs", null, "t"), (properties.AuthenticationType, properties.WebServiceType, properties.WebServiceUrl, properties.UserName, properties.PersonalAccessToken));
        }

        /// <summary>
        /// Used to call GetConnectionProperties of DevOpsCommandBase directly, outside a running
        /// cmdlet.
        /// </summary>
        private sealed class ConnectionProbe : DevOpsCommandBase
        {
            public ConnectionProperties Read(Hashtable connection)
            {
                // Connection has to be set first, since GetConnectionProperties reads the table
                // from it.
                Connection = connection;
                return GetConnectionProperties();
            }
        }
    }
}
