/*
 * Drives each cmdlet's command processor against the shared server fixture. A helper per cmdlet
 * creates the processor through CommandProcessorFactory, chains its With setters and calls
 * Process. The tests then read results back through another processor or through an IDevOpsClient
 * made by ClientProbe. One test instead loads the built module into a PowerShell runspace. xUnit's
 * IClassFixture gives every test in the class one ServerFixture, so work items created by one test
 * stay on the server for the others. Tests therefore compare only the ids they created, or search
 * on titles no other test uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Text;
using Evmeto.Azure.DevOps.Commands;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.Azure.DevOps.Commands.Domain;
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Azure.DevOps.Library;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Xunit;
using static Evmeto.Azure.DevOps.Tests.ServerFixture;

namespace Evmeto.Azure.DevOps.Tests
{
    /// <summary>
    /// The cmdlet jobs, tried behind the licence check: each processor is created by the factory and
    /// called exactly as its cmdlet calls it.
    /// </summary>
    public class CommandJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// One ServerFixture instance shared by all tests of this class and handed in through the
        /// constructor.
        /// </summary>
        private readonly ServerFixture _server;

        public CommandJobTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void EveryCmdletStopsAtTheLicenceCheckInPowerShell()
        {
            using var powerShell = PowerShell.Create();
            // The script first prints the number of commands the module exports. It then runs
            // eight cmdlets with a connection that carries a licence key, and a ninth whose
            // connection has only the URL. The catch block writes each failure's message to the
            // pipeline, so the output holds one string per refused call.
            powerShell.AddScript("param($module, $url) Import-Module $module; (Get-Command -Module Evmeto.Azure.DevOps.Commands).Count; " +
                "$c = @{ LicenseKey = 'any key'; AuthenticationType = 'Basic'; WebServiceType = 'TFS'; WebServiceUrl = $url; Username = 'alice'; Password = 'P@ssw0rd' }; $a = [guid]::NewGuid(); " +
                "$calls = { New-DevOpsWorkItem -Connection $c -Project Phoenix -WorkItemType Bug -Values @{ 'System.Title' = 'x' } }, { Set-DevOpsWorkItem -Connection $c -WorkItemId 1 -Values @{} }, " +
                "{ Get-DevOpsWorkItem -Connection $c -WorkItemId 1 }, { Remove-DevOpsWorkItem -Connection $c -WorkItemId 1 }, " +
                "{ Add-DevOpsAttachmentContent -Connection $c -WorkItemId 1 -FileName a.txt -Content ([byte[]](1)) }, { Get-DevOpsAttachmentContent -Connection $c -AttachmentId $a }, " +
                "{ Get-DevOpsAttachmentInfo -Connection $c -WorkItemId 1 }, { Remove-DevOpsAttachment -Connection $c -WorkItemId 1 -AttachmentId $a }, " +
                "{ Remove-DevOpsWorkItem -Connection @{ WebServiceUrl = $url } -WorkItemId 1 }; " +
                "foreach ($call in $calls) { try { & $call } catch { $_.Exception.Message } }")
                .AddArgument(typeof(NewWorkItemCommand).Assembly.Location)
                .AddArgument(_server.Url + "/tfs");

            var output = powerShell.Invoke().Select(o => o.ToString()).ToList();

            // The eight refusals match the eight calls that pass $c, and the leading "8" is the
            // command count, so adding a cmdlet to the module or to the script changes both. The
            // last expected item is the message for the connection without LicenseKey.
            var refused = Enumerable.Repeat("The licence key is not valid for module " + DevOpsCommandBase.ModuleId + ".", 8);
            Assert.Equal(new[] { "8" }.Concat(refused).Append("You must provide a value for the 'LicenseKey' property in your connection."), output);
        }

        [Fact]
        public void NewWorkItemCreatesItemsOfTwoTypesAndReturnsTheirIds()
        {
            // Bug goes to the TFS server with a collection and Task to the DevOps server with a
            // null collection, so both address forms are covered. Priority is passed as the string
            // "1" and RemainingWork as a double.
            var bugId = New(_server.Tfs(), Collection, Project, "Bug", new Hashtable { ["System.Title"] = "Checkout fails", ["Microsoft.VSTS.Common.Priority"] = "1" });
            var taskId = New(_server.DevOps(), null, "FabrikamFiber", "Task", new Hashtable { ["System.Title"] = "Lay fiber", ["Microsoft.VSTS.Scheduling.RemainingWork"] = 2.5 });

            var bug = Client(_server.Tfs()).GetWorkItem(Collection, bugId.Value, WorkItemExpand.None);
            var task = Client(_server.DevOps()).GetWorkItem(null, taskId.Value, WorkItemExpand.None);
            // The string "1" for Priority comes back as the long 1. System.WorkItemType and
            // System.TeamProject come back as well, although they were not in the values table.
            Assert.Equal(("Checkout fails", 1L, "Bug", "Phoenix"), (bug.Fields["System.Title"], bug.Fields["Microsoft.VSTS.Common.Priority"], bug.Fields["System.WorkItemType"], bug.Fields["System.TeamProject"]));
            Assert.Equal(("Lay fiber", 2.5, "Task"), (task.Fields["System.Title"], task.Fields["Microsoft.VSTS.Scheduling.RemainingWork"], task.Fields["System.WorkItemType"]));
        }

        [Fact]
        public void SetWorkItemUpdatesEveryItemAndANullClearsAField()
        {
            var ids = new[] { NewBug("Before update"), NewBug("Before update") };

            // One processor call updates both ids. The Hashtable maps field reference names to new
            // values, and a null value asks for that field to be removed.
            Processor<UpdateWorkItemCommandProcessor>()
                .WithConnectionProperties(_server.Tfs())
                .WithCollection(Collection)
                .WithWorkItemId(ids)
                .WithValues(new Hashtable { ["System.Title"] = "After update", ["Microsoft.VSTS.Common.Priority"] = null })
                .Process();

            foreach (var id in ids)
            {
                var fields = Client(_server.Tfs()).GetWorkItem(Collection, id, WorkItemExpand.None).Fields;
                Assert.Equal("After update", fields["System.Title"]);
                Assert.False(fields.ContainsKey("Microsoft.VSTS.Common.Priority"));
                // Rev 2 means each item was created at revision 1 and changed by a single update,
                // so the title change and the priority removal went in one patch.
                Assert.Equal(2L, fields["System.Rev"]);
            }
        }

        [Fact]
        public void GetWorkItemReadsByIdsByWiqlAndByFilters()
        {
            // Titles containing 'report' are used only by this test; another item with such a
            // title would enter byQuery, byFilters and byFraction and break the expected id lists.
            var alpha = NewBug("Alpha report");
            var beta = New(_server.Tfs(), Collection, Project, "Task", new Hashtable { ["System.Title"] = "Beta report", ["Microsoft.VSTS.Scheduling.RemainingWork"] = 1.5 }).Value;

            // Each Get call sets one search mode (ids, a WIQL query or filters) and passes null or
            // an empty string for the other two.
            var byIds = Get(new[] { alpha, beta }, string.Empty, null);
            // The query orders by id descending, which is why beta is expected before alpha below.
            var byQuery = Get(null, "Select [System.Id] From WorkItems Where [System.Title] Contains 'report' Order By [System.Id] Desc", null);
            // The filters must all hold: Contains 'report' matches alpha and beta, and
            // WorkItemType Equal Task leaves only beta.
            var byFilters = Get(null, string.Empty, new[] { Filter("System.Title", "Contains", "report"), Filter("System.WorkItemType", "Equal", "Task") });
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as "1,5", so this checks that a double filter value still matches
            // beta's RemainingWork of 1.5 under a comma decimal separator. The previous culture is
            // restored before the assertions.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            var byFraction = Get(null, string.Empty, new[] { Filter("System.Title", "Contains", "report"), Filter("Microsoft.VSTS.Scheduling.RemainingWork", "Equal", 1.5) });
            CultureInfo.CurrentCulture = culture;

            Assert.Equal(new[] { "Alpha report", "Beta report" }, byIds.Select(o => o.Properties["System.Title"].Value));
            Assert.Equal(new[] { beta, alpha }, Ids(byQuery));
            Assert.Equal(new[] { beta }, Ids(byFilters));
            Assert.Equal(new[] { beta }, Ids(byFraction));
        }

        [Fact]
        public void RemoveWorkItemDeletesTheItems()
        {
            // The WIQL query below matches titles containing 'To ', so these titles, 'To delete'
            // and 'To keep', must not be reused by another test.
            var ids = new[] { NewBug("To delete"), NewBug("To delete") };
            var kept = NewBug("To keep");

            Processor<DeleteWorkItemCommandProcessor>()
                .WithConnectionProperties(_server.Tfs())
                .WithCollection(Collection)
                .WithWorkItemId(ids)
                .Process();

            // After both deletions only the kept id should match the query.
            Assert.Equal(new[] { kept }, Ids(Get(null, "Select [System.Id] From WorkItems Where [System.Title] Contains 'To '", null)));
        }

        [Fact]
        public void AddAttachmentContentLinksANamedAttachmentWithItsComment()
        {
            var id = NewBug("With attachment");

            var attachmentId = AddAttachment(id, "log.txt", "line one", "first log");

            // Relations are read only when WorkItemExpand.Relations is asked for. Single also
            // checks that one upload added exactly one relation.
            var relation = Client(_server.Tfs()).GetWorkItem(Collection, id, WorkItemExpand.Relations).Relations.Single();
            Assert.Equal("AttachedFile", relation.Rel);
            Assert.EndsWith("/" + attachmentId, relation.Url);
            // resourceSize 8 is the UTF-8 byte count of "line one", which AddAttachment encodes
            // before upload. The name and comment attributes come from the file name and comment
            // arguments.
            Assert.Equal(("log.txt", "first log", 8L), (relation.Attributes["name"], relation.Attributes["comment"], relation.Attributes["resourceSize"]));
        }

        [Fact]
        public void GetAttachmentContentReturnsTheBytes()
        {
            // A null comment is accepted. The processor returns the stored bytes, which are
            // decoded here as UTF-8 to compare with the uploaded text.
            var attachmentId = AddAttachment(NewBug("With content"), "data.bin", "payload", null);

            var content = Processor<GetAttachmentContentCommandProcessor>()
                .WithConnectionProperties(_server.Tfs())
                .WithCollection(Collection)
                .WithAttachmentId(attachmentId)
                .Process();

            Assert.Equal("payload", Encoding.UTF8.GetString(content));
        }

        [Fact]
        public void GetAttachmentInfoListsTheAttachmentsThatEveryFilterKeeps()
        {
            var id = NewBug("Two attachments");
            var first = AddAttachment(id, "a.txt", "abc", "build log");
            var second = AddAttachment(id, "b.txt", "abcdef", "test log");

            var all = AttachmentInfo(id);
            // Filter names and values are matched without regard to case: NAME Equal A.TXT keeps
            // a.txt.
            var byName = AttachmentInfo(id, Filter("NAME", "Equal", "A.TXT"));
            // Both filters must hold. contentLength greater than 3 keeps only b.txt (6 bytes,
            // against 3 for a.txt), and comment Contains LOG keeps both, leaving the second.
            var bySize = AttachmentInfo(id, Filter("contentLength", "GreaterThan", "3"), Filter("comment", "Contains", "LOG"));
            var byComment = AttachmentInfo(id, Filter("comment", "Contains", "BUILD"));
            // Both attachments were created moments ago, so none predates five minutes ago and the
            // result is empty.
            var byDate = AttachmentInfo(id, Filter("createdDate", "Before", DateTime.UtcNow.AddMinutes(-5)));

            Assert.Equal(new[] { (first, id, "a.txt", "build log", 3L), (second, id, "b.txt", "test log", 6L) },
                all.Select(a => (a.AttachmentId, a.WorkItemId, a.Name, a.Comment, a.ContentLength)));
            // Dates are checked against the test clock rather than exact values, with the modified
            // date no earlier than the created date.
            Assert.True(all.All(a => a.CreatedDate > DateTime.UtcNow.AddMinutes(-5) && a.ModifiedDate >= a.CreatedDate));
            Assert.Equal(new[] { first }, byName.Select(a => a.AttachmentId));
            Assert.Equal(new[] { second }, bySize.Select(a => a.AttachmentId));
            Assert.Equal(new[] { first }, byComment.Select(a => a.AttachmentId));
            Assert.Empty(byDate);
        }

        [Fact]
        public void RemoveAttachmentUnlinksOnlyThatAttachment()
        {
            var id = NewBug("Attachment to remove");
            var kept = AddAttachment(id, "keep.txt", "keep", null);
            var removed = AddAttachment(id, "drop.txt", "drop", null);

            // Only the second attachment is removed; the check below expects the first still
            // listed on the same item.
            RemoveAttachment(id, removed);

            Assert.Equal(new[] { kept }, AttachmentInfo(id).Select(a => a.AttachmentId));
        }

        [Fact]
        public void ServerRefusalsReachTheCallerAsDevOpsClientException()
        {
            // Each message pinned below starts with a general sentence, then this prefix, then the
            // underlying message in single quotes.
            const string Prefix = "Please verify your connection settings are correct and any resources you are accessing exist. Exception: '";
            var id = NewBug("No attachment");
            // A fresh Guid is not linked to the item, which triggers the remove processor's own
            // check. The aggregate case uses Tfs("wrong"), a connection the server refuses with
            // TF400813.
            var attachmentId = Guid.NewGuid();

            // A .Result call fails with an AggregateException, a GetAwaiter().GetResult() call with the server's exception, a processor's own check with its exception.
            var aggregate = Assert.Throws<DevOpsClientException>(() => New(_server.Tfs("wrong"), Collection, Project, "Bug", new Hashtable { ["System.Title"] = "x" }));
            // Work item 999 is expected not to exist on the server, so the batch read is refused
            // with TF401232.
            var server = Assert.Throws<DevOpsClientException>(() => Get(new[] { 999 }, string.Empty, null));
            var own = Assert.Throws<DevOpsClientException>(() => RemoveAttachment(id, attachmentId));

            // Only the aggregate case ends at the closing quote; the other two end with a period
            // after it. Only the server case begins "A server error has occurred."
            Assert.Equal("An error has occured. " + Prefix + "TF400813: The user 'alice' is not authorized to access this resource.'", aggregate.Message);
            Assert.Equal("A server error has occurred. " + Prefix + "TF401232: Work item 999 does not exist, or you do not have permissions to read it.'.", server.Message);
            Assert.Equal("An error has occured. " + Prefix + $"The work item {id} has no attachment {attachmentId}.'.", own.Message);
        }

        /// <summary>
        /// Each processor comes from the factory, as the cmdlets create theirs.
        /// </summary>
        private static T Processor<T>() where T : CommandProcessorBase => CommandProcessorFactory.CreateCommandProcessor<T>();

        /// <summary>
        /// Builds a client from the given connection the same way processors do, so items can be
        /// read back without the processor under test.
        /// </summary>
        private static IDevOpsClient Client(ConnectionProperties connection) => new ClientProbe { ConnectionProperties = connection }.Create();

        /// <summary>
        /// Convert.ToInt32 accepts the id whatever numeric type the PSObject property holds, for
        /// example the long that work item fields carry.
        /// </summary>
        private static int[] Ids(IEnumerable<PSObject> items) => items.Select(o => Convert.ToInt32(o.Properties["System.Id"].Value)).ToArray();

        /// <summary>
        /// Returns the processor's int? result, the new item's id. Callers pass a null collection
        /// for the DevOps server.
        /// </summary>
        private int? New(ConnectionProperties connection, string collection, string project, string type, Hashtable values)
        {
            return Processor<NewWorkItemCommandProcessor>()
                .WithConnectionProperties(connection)
                .WithCollection(collection)
                .WithProject(project)
                .WithWorkItemType(type)
                .WithValues(values)
                .Process();
        }

        /// <summary>
        /// Each bug made here goes to the TFS server's collection and project with only a title
        /// set.
        /// </summary>
        private int NewBug(string title) => New(_server.Tfs(), Collection, Project, "Bug", new Hashtable { ["System.Title"] = title }).Value;

        /// <summary>
        /// Runs the work item read on the TFS server; the caller decides the search mode by which
        /// of ids, query and filters it fills.
        /// </summary>
        private List<PSObject> Get(int[] ids, string query, PSObject[] filters)
        {
            return Processor<GetWorkItemCommandProcessor>()
                .WithConnectionProperties(_server.Tfs())
                .WithCollection(Collection)
                .WithWorkItemId(ids)
                .WithQuery(query)
                .WithFilters(filters)
                .Process();
        }

        /// <summary>
        /// The content string is UTF-8 encoded, so its byte count is the size the tests later
        /// check. The returned Guid is the new attachment's id.
        /// </summary>
        private Guid AddAttachment(int workItemId, string fileName, string content, string comment)
        {
            return Processor<AddAttachmentContentCommandProcessor>()
                .WithConnectionProperties(_server.Tfs())
                .WithCollection(Collection)
                .WithWorkItemId(workItemId)
                .WithFileName(fileName)
                .WithContent(Encoding.UTF8.GetBytes(content))
                .WithComment(comment)
                .Process();
        }

        /// <summary>
        /// With params, a call with no filters passes an empty array rather than null.
        /// </summary>
        private List<AttachmentInfo> AttachmentInfo(int workItemId, params PSObject[] filters)
        {
            return Processor<GetAttachmentInfoCommandProcessor>()
                .WithConnectionProperties(_server.Tfs())
                .WithCollection(Collection)
                .WithWorkItemId(workItemId)
                .WithFilters(filters)
                .Process();
        }

        /// <summary>
        /// A Guid not linked to the work item makes this processor throw a DevOpsClientException,
        /// as the refusal test shows.
        /// </summary>
        private void RemoveAttachment(int workItemId, Guid attachmentId)
        {
            Processor<RemoveAttachmentCommandProcessor>()
                .WithConnectionProperties(_server.Tfs())
                .WithCollection(Collection)
                .WithWorkItemId(workItemId)
                .WithAttachmentId(attachmentId)
                .Process();
        }
    }

    /// <summary>
    /// Reaches CommandProcessorBase.CreateDevOpsClient, the one path by which every processor gets its client.
    /// </summary>
    public sealed class ClientProbe : CommandProcessorBase
    {
        /// <summary>
        /// Client sets ConnectionProperties in its object initializer before calling this.
        /// </summary>
        public IDevOpsClient Create() => CreateDevOpsClient();
    }
}
