/*
 * Implements the Add-DevOpsAttachmentContent cmdlet: for each pipeline record it checks the
 * license, turns the Connection hashtable into connection properties, and hands the collection,
 * work item ID, file name, byte content and comment to an attachment processor built by the
 * factory, then writes whatever that processor returns.
 */
using System;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Commands
{
    [Serializable]
    [Cmdlet(VerbsCommon.Add, "DevOpsAttachmentContent")]
    [OutputType(typeof(Guid[]))]
    public class AddAttachmentContentCommand : DevOpsCommandBase
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        /// <summary>
        /// Binds from a piped integer or from a piped object's WorkItemId or ID property, so piping
        /// several IDs uploads the same content once per ID.
        /// </summary>
        [Alias("ID")]
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public int WorkItemId { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string FileName { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public byte[] Content { get; set; }

        [Parameter(Mandatory = false)]
        public string Comment { get; set; }

        protected override void ProcessRecord()
        {
            // Runs before GetConnectionProperties, so a missing license key is reported ahead of
            // any connection error.
            ValidateLicense();

            var workItemId = CommandProcessorFactory.CreateCommandProcessor<AddAttachmentContentCommandProcessor>()
                                                    .WithConnectionProperties(GetConnectionProperties())
                                                    .WithCollection(Collection)
                                                    .WithWorkItemId(WorkItemId)
                                                    .WithFileName(FileName)
                                                    .WithContent(Content)
                                                    .WithComment(Comment)
                                                    .Process();

            // Written as a single object, so an array result is not split into separate pipeline
            // items.
            WriteObject(workItemId);
        }
    }
}
