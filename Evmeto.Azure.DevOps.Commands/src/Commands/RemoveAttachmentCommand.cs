/*
 * Implements Remove-DevOpsAttachment: for each pipeline record it checks the license and runs a
 * removal processor for one attachment on one work item, writing no output.
 */
using System;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Azure.DevOps.Commands.Commands;

namespace Evmeto.Azure.DevOps.Commands
{
    [Cmdlet(VerbsCommon.Remove, "DevOpsAttachment")]
    public class RemoveAttachmentCommand : DevOpsCommandBase
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        /// <summary>
        /// Binds only by property name, not from a piped value, so a bare piped value goes to
        /// AttachmentId instead.
        /// </summary>
        [Alias("ID")]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public int WorkItemId { get; set; }

        /// <summary>
        /// Piping Guids binds each one here, and ProcessRecord then removes one attachment per Guid
        /// from the same WorkItemId.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public Guid AttachmentId { get; set; }

        protected override void ProcessRecord()
        {
            ValidateLicense();

            CommandProcessorFactory.CreateCommandProcessor<RemoveAttachmentCommandProcessor>()
                                   .WithConnectionProperties(GetConnectionProperties())
                                   .WithCollection(Collection)
                                   .WithWorkItemId(WorkItemId)
                                   .WithAttachmentId(AttachmentId)
                                   .Process();
        }
    }
}
