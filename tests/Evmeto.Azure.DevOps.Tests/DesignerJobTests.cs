/*
 * Runs the designer activities through DiscoveryGateway. Run designs an activity from a dictionary
 * of properties, then finalizes it with the parameters the design produced and any filters, and
 * returns the design together with the PowerShell command line. The assertions cover discovery
 * choice lists, parameters with their types, defaults and flags, the filters and outputs, and the
 * exact command line for TFS and DevOps connections. Failure cases call a single step and keep the
 * DiscoveryException message.
 */
using System.Collections.Generic;
using System.Linq;
using Evmeto.Azure.DevOps.Discovery;
using Evmeto.Azure.DevOps.Domain;
using Evmeto.IntegrationModule.Discovery;
using Xunit;
using CommonFilterOperator = Evmeto.IntegrationModule.Common.FilterOperator;
using FilterDescriptor = Evmeto.IntegrationModule.Common.FilterDescriptor;

namespace Evmeto.Azure.DevOps.Tests
{
    /// <summary>
    /// The designer activities, as the runbook designer runs them: DiscoveryGateway designs, then
    /// finalizes, on the server stand-in, for TFS (with a collection) and DevOps (without).
    /// </summary>
    public class DesignerJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Suffix expected on a TFS command line for DefaultCollection; DevOps lines carry no
        /// collection.
        /// </summary>
        private const string Tfs = " -Collection 'DefaultCollection'";
        private readonly ServerFixture _server;

        public DesignerJobTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void NewWorkItemOffersCollectionProjectTypeThenOneParameterPerSettableField()
        {
            // The TFS run chooses a collection, project and type. The DevOps run has no collection
            // to choose.
            var (tfs, tfsLine) = Run("New-DevOpsWorkItem", _server.TfsProperties("Collection", "DefaultCollection", "Project", "Phoenix", "Work Item Type", "Task"));
            var (devOps, devOpsLine) = Run("New-DevOpsWorkItem", _server.DevOpsProperties("Project", "FabrikamFiber", "Work Item Type", "User Story"));

            Assert.Equal(new[] { "DefaultCollection", "OtherCollection", "fabrikam" }, Choices(tfs, "Collection"));
            Assert.Equal(new[] { "Atlas", "Phoenix" }, Choices(tfs, "Project"));
            Assert.Equal(new[] { "Bug", "Task", "User Story" }, Choices(tfs, "Work Item Type"));
            var title = tfs.Parameters.Single(p => p.Name == "System.Title");
            var priority = tfs.Parameters.Single(p => p.Name == "Microsoft.VSTS.Common.Priority");
            // Title is mandatory and dynamic, which places it in the -Values table checked below.
            // Priority is an int, defaults to "2", is optional, and offers its allowed values as
            // strings.
            Assert.True(title.Mandatory && title.Dynamic);
            Assert.Equal(("Priority", typeof(int), "2", false), (priority.DisplayName, priority.DataType, priority.DefaultValue, priority.Mandatory));
            Assert.Equal(new object[] { "1", "2", "3", "4" }, priority.Values);
            // None of these four field names may appear among the offered parameters.
            Assert.DoesNotContain(tfs.Parameters, p => new[] { "System.Id", "System.TeamProject", "System.WorkItemType", "Custom.Retired" }.Contains(p.Name));
            Assert.True(devOps.Parameters.Single(p => p.Name == "Microsoft.VSTS.Common.AcceptanceCriteria").Mandatory);
            Assert.DoesNotContain(devOps.Discoveries, d => d.Name == "Collection");

            // Rebuilds the expected table from the dynamic parameters in their design order, each
            // as 'Name' = ${Name}, for example 'System.Title' = ${System.Title}. In the
            // interpolated string, doubled braces give one literal brace on each side of the name.
            var values = "@{ " + string.Join("; ", tfs.Parameters.Where(p => p.Dynamic).Select(p => $"'{p.Name}' = ${{{p.Name}}}")) + " }";
            // Project and type chosen at design time are written as quoted literals, while the
            // connection and field values are ${...} bindings. The collection comes last.
            Assert.Equal("New-DevOpsWorkItem -Project 'Phoenix' -WorkItemType 'Task' -Connection ${Connection} -Values " + values + Tfs, tfsLine);
            Assert.StartsWith("New-DevOpsWorkItem -Project 'FabrikamFiber' -WorkItemType 'User Story' -Connection ${Connection} -Values @{ ", devOpsLine);
            Assert.DoesNotContain("-Collection", devOpsLine);
        }

        [Fact]
        public void SetWorkItemOffersTheIdsAndEverySettableFieldAsOptional()
        {
            var (tfs, tfsLine) = Run("Set-DevOpsWorkItem", _server.TfsProperties("Collection", "DefaultCollection", "Project", "Phoenix", "Work Item Type", "User Story"));
            var (_, devOpsLine) = Run("Set-DevOpsWorkItem", _server.DevOpsProperties("Project", "FabrikamFiber", "Work Item Type", "Bug"));

            // Only the connection and the ids are required; every field parameter is optional
            // here.
            Assert.Equal(new[] { "Connection", "Work Item ID" }, tfs.Parameters.Where(p => p.Mandatory).Select(p => p.Name));
            // Index 1 relies on Work Item ID coming right after Connection. Its int[] type lets
            // one call update several items, unlike Get's int.
            Assert.Equal(typeof(int[]), tfs.Parameters[1].DataType);
            Assert.Contains(tfs.Parameters, p => p.Name == "Microsoft.VSTS.Common.AcceptanceCriteria" && p.Dynamic);
            // For a TFS User Story, the regex requires System.Title as the first table entry and
            // the collection suffix at the end. The DevOps Bug line must have Severity inside the
            // table and nothing after it.
            Assert.Matches(@"^Set-DevOpsWorkItem -Connection \$\{Connection\} -WorkItemId \$\{Work Item ID\} -Values @\{ 'System.Title' = \$\{System.Title\}; .* \}" + Tfs + "$", tfsLine);
            Assert.Matches(@"^Set-DevOpsWorkItem -Connection \$\{Connection\} -WorkItemId \$\{Work Item ID\} -Values @\{ .*'Microsoft.VSTS.Common.Severity' = .* \}$", devOpsLine);
        }

        [Fact]
        public void GetWorkItemBindsTheSearchModeAndItsFiltersReadBackToAQuery()
        {
            // This filter reaches only the finalize step; design runs without Search By.
            var filter = new FilterDescriptor { Name = "System.Title", Operator = CommonFilterOperator.Contains, Value = "Designed abc" };

            var (byFilters, filtersLine) = Run("Get-DevOpsWorkItem", _server.TfsProperties("Collection", "DefaultCollection"), filter);
            var (byId, idLine) = Run("Get-DevOpsWorkItem", _server.TfsProperties("Collection", "DefaultCollection", "Search By", "ID"));
            var (_, wiqlLine) = Run("Get-DevOpsWorkItem", _server.DevOpsProperties("Search By", "WIQL"));

            // With no Search By property, the discovery's value is Filters.
            Assert.Equal("Filters", byFilters.Discoveries.Single(d => d.Name == "Search By").Value);
            var title = byFilters.Filters.Single(f => f.Name == "System.Title");
            // The whole combined flag value is compared, so adding or dropping any one of these
            // eight operators fails the test.
            Assert.Equal(FilterOperator.Equality | FilterOperator.Inequality | FilterOperator.GreaterThan | FilterOperator.LessThan | FilterOperator.GreaterThanOrEqual | FilterOperator.LessThanOrEqual | FilterOperator.Like | FilterOperator.NotLike, title.Operators);
            // History can be read as an output but is not offered as a filter.
            Assert.DoesNotContain(byFilters.Filters, f => f.Name == "System.History");
            Assert.Contains(byFilters.Outputs, o => o.Name == "System.History" && o.DisplayName == "History");
            // In ID mode Work Item ID is a single int, unlike the int[] of Set-DevOpsWorkItem.
            Assert.Equal(typeof(int), byId.Parameters.Single(p => p.Name == "Work Item ID").DataType);
            Assert.Equal("Get-DevOpsWorkItem -WorkItemId ${Work Item ID} -Connection ${Connection}" + Tfs, idLine);
            Assert.Equal("Get-DevOpsWorkItem -Query ${Query} -Connection ${Connection}", wiqlLine);
            // Each filter becomes a pscustomobject with Name, Operator and Value inside an @()
            // array, with single-quoted values.
            Assert.Equal("Get-DevOpsWorkItem -Filters @([pscustomobject]@{ Name = 'System.Title'; Operator = 'Contains'; Value = 'Designed abc' }) -Connection ${Connection}" + Tfs, filtersLine);
        }

        [Theory]
        [InlineData("Remove-DevOpsWorkItem", "Connection Work Item ID", "-Connection ${Connection} -WorkItemId ${Work Item ID}")]
        [InlineData("Add-DevOpsAttachmentContent", "Connection Work Item ID File Name Content Comment", "-Connection ${Connection} -WorkItemId ${Work Item ID} -FileName ${File Name} -Content ${Content} -Comment ${Comment}")]
        [InlineData("Get-DevOpsAttachmentContent", "Connection Attachment ID", "-Connection ${Connection} -AttachmentId ${Attachment ID}")]
        [InlineData("Remove-DevOpsAttachment", "Connection Work Item ID Attachment ID", "-Connection ${Connection} -WorkItemId ${Work Item ID} -AttachmentId ${Attachment ID}")]
        public void ActivitiesWithFixedParametersBindThemAndTheCollection(string activity, string parameters, string bindings)
        {
            // OtherCollection shows that the chosen collection, not DefaultCollection, reaches the
            // line.
            var (tfs, tfsLine) = Run(activity, _server.TfsProperties("Collection", "OtherCollection"));
            var (devOps, devOpsLine) = Run(activity, _server.DevOpsProperties());

            // Fixed parameters must be the same, and in the same order, for both server kinds.
            // Joining the names with spaces gives the InlineData string, including multi-word
            // names such as Work Item ID.
            Assert.Equal(parameters, string.Join(" ", tfs.Parameters.Select(p => p.Name)));
            Assert.Equal(parameters, string.Join(" ", devOps.Parameters.Select(p => p.Name)));
            // The collection comes after the bindings as a quoted literal, and only on TFS.
            Assert.Equal(activity + " " + bindings + " -Collection 'OtherCollection'", tfsLine);
            Assert.Equal(activity + " " + bindings, devOpsLine);
        }

        [Fact]
        public void GetAttachmentInfoOffersFiltersAndBindsThemOnlyWhenSet()
        {
            var filter = new FilterDescriptor { Name = "name", Operator = CommonFilterOperator.Equal, Value = "b.txt" };

            var (design, filteredLine) = Run("Get-DevOpsAttachmentInfo", _server.TfsProperties("Collection", "DefaultCollection"), filter);
            var (_, plainLine) = Run("Get-DevOpsAttachmentInfo", _server.DevOpsProperties());

            // Filter names and their order are compared exactly, and outputs are counted.
            Assert.Equal(new[] { "attachmentId", "createdDate", "modifiedDate", "contentLength", "comment", "name" }, design.Filters.Select(f => f.Name));
            Assert.Equal(8, design.Outputs.Count);
            Assert.Equal("Get-DevOpsAttachmentInfo -Connection ${Connection} -WorkItemId ${Work Item ID} -Filters @([pscustomobject]@{ Name = 'name'; Operator = 'Equal'; Value = 'b.txt' })" + Tfs, filteredLine);
            // With no filters passed to finalize, -Filters is left off the line.
            Assert.Equal("Get-DevOpsAttachmentInfo -Connection ${Connection} -WorkItemId ${Work Item ID}", plainLine);
        }

        [Fact]
        public void AMissingConnectionValueOrChoiceGivesItsErrorMessage()
        {
            var gateway = new DiscoveryGateway();
            var wrongPassword = _server.TfsProperties("Password", "wrong");

            // With only a collection set, design offers just the Collection and Project
            // discoveries and no parameters.
            var partial = new DesignContext("New-DevOpsWorkItem", _server.TfsProperties("Collection", "DefaultCollection"));
            gateway.DesignActivity(partial);

            Assert.Equal(new[] { "Collection", "Project" }, partial.Discoveries.Select(d => d.Name));
            Assert.Empty(partial.Parameters);
            // A rejected password surfaces during design as a DiscoveryException whose message
            // carries the server's TF400813 code.
            Assert.Contains("TF400813", Design(gateway, "Remove-DevOpsWorkItem", wrongPassword));
            Assert.Equal("The command Get-Nothing is not a recognized activity.", Design(gateway, "Get-Nothing", _server.TfsProperties()));
            // Finalize reports one missing required property per call: Collection for a TFS
            // activity. For New-DevOpsWorkItem on DevOps it reports Project first, then Work Item
            // Type once Project is given.
            Assert.Equal("You must provide a value for the required parameter 'Collection'", Finalize(gateway, "Remove-DevOpsAttachment", _server.TfsProperties()));
            Assert.Equal("You must provide a value for the required parameter 'Project'", Finalize(gateway, "New-DevOpsWorkItem", _server.DevOpsProperties()));
            Assert.Equal("You must provide a value for the required parameter 'Work Item Type'", Finalize(gateway, "New-DevOpsWorkItem", _server.DevOpsProperties("Project", "FabrikamFiber")));
            // Search By values other than the modes used above fail finalize with this message.
            Assert.Equal("Unable to generate PowerShell. Search By 'Title' is not valid.", Finalize(gateway, "Get-DevOpsWorkItem", _server.DevOpsProperties("Search By", "Title")));
        }

        /// <summary>
        /// Uses a fresh gateway per run and passes finalize the parameters from design; the filters
        /// go only to finalize.
        /// </summary>
        private static (DesignContext Design, string CommandLine) Run(string activity, Dictionary<string, string> properties, params FilterDescriptor[] filters)
        {
            var gateway = new DiscoveryGateway();
            var design = new DesignContext(activity, properties);
            gateway.DesignActivity(design);
            var finalize = new FinalizeContext(activity, properties, design.Parameters, filters);
            gateway.FinalizeActivity(finalize);
            return (design, finalize.ToCommandLine());
        }

        private static IEnumerable<string> Choices(DesignContext design, string name) => design.Discoveries.Single(d => d.Name == name).Values;

        private static string Design(DiscoveryGateway gateway, string activity, Dictionary<string, string> properties) =>
            Assert.Throws<DiscoveryException>(() => gateway.DesignActivity(new DesignContext(activity, properties))).Message;

        /// <summary>
        /// Null parameters and filters leave only the property checks to fail.
        /// </summary>
        private static string Finalize(DiscoveryGateway gateway, string activity, Dictionary<string, string> properties) =>
            Assert.Throws<DiscoveryException>(() => gateway.FinalizeActivity(new FinalizeContext(activity, properties, null, null))).Message;
    }
}
