/*
 * Runs DevOpsClient directly against the in-process server from ServerFixture, signed in with
 * Windows authentication. One test round-trips a small binary file through attachment upload and
 * download, and the other reads field, project and work item type metadata.
 */
using System;
using System.IO;
using System.Linq;
using Evmeto.Azure.DevOps.Library;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Xunit;

namespace Evmeto.Azure.DevOps.Tests
{
    /// <summary>
    /// DevOpsClient calls that no cmdlet makes, for the library's own callers.
    /// </summary>
    public class LibraryJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Built anew for each test, because xUnit creates a test class instance per test.
        /// </summary>
        private readonly DevOpsClient _client;

        public LibraryJobTests(ServerFixture server)
        {
            // Windows sign-in: the credential answers the server's challenge.
            _client = new DevOpsClient(server.Url + "/tfs", "alice", "P@ssw0rd", WebServiceType.DevOpsServer, WebAuthenticationType.Windows);
        }

        [Fact]
        public void UploadAttachmentFromAFileAndDownloadItToAFile()
        {
            var source = Path.GetTempFileName();
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            // Zero and the bytes 254 and 255 show that the content comes back byte for byte, with
            // no text decoding along the way.
            File.WriteAllBytes(source, new byte[] { 0, 1, 2, 254, 255 });

            var attachmentId = _client.UploadAttachment("DefaultCollection", source);
            _client.DownloadAttachment("DefaultCollection", attachmentId, target);

            Assert.Equal(new byte[] { 0, 1, 2, 254, 255 }, File.ReadAllBytes(target));
            // Cleanup runs only when the assertion passes, so a failing test leaves both temp
            // files behind.
            File.Delete(source);
            File.Delete(target);
        }

        [Fact]
        public void ProjectFieldsProjectAndWorkItemTypesComeFromTheServer()
        {
            var fields = _client.GetAllProjectFields("DefaultCollection", "Phoenix", "Bug");
            var project = _client.GetTeamProject("DefaultCollection", "Atlas");
            var types = _client.GetWorkItemTypes("OtherCollection", "Orion").Select(t => t.Name);

            Assert.Equal(FieldType.PicklistString, fields.Single(f => f.ReferenceName == "Microsoft.VSTS.Common.Severity").Type);
            Assert.Contains(fields, f => f.ReferenceName == "System.Title" && !f.ReadOnly);
            Assert.Equal("Atlas", project.Name);
            // Order matters here, because Assert.Equal compares the two sequences element by
            // element.
            Assert.Equal(new[] { "Bug", "Task", "User Story", "Test Case", "Shared Steps" }, types);
        }
    }
}
