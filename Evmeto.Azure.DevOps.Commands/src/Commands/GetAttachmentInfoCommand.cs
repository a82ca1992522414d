/*
 * Implements Get-DevOpsAttachmentInfo: for each piped work item ID it checks the license, builds
 * connection properties and runs an attachment-info processor with the collection, ID and filters,
 * then emits each returned item separately.
 */
using System;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Commands
{
    [Serializable]
    [Cmdlet(VerbsCommon.Get, "DevOpsAttachmentInfo")]
    [OutputType(typeof(PSObject))]
    public class GetAttachmentInfoCommand : DevOpsCommandBase
    {
        [Alias("ID")]
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public int WorkItemId { get; set; }

        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        [Parameter(Mandatory = false)]
        [AllowEmptyCollection]
        public PSObject[] Filters { get; set; }

        protected override void ProcessRecord()
        {
            ValidateLicense();

            var result = CommandProcessorFactory.CreateCommandProcessor<GetAttachmentInfoCommandProcessor>()
                                                .WithConnectionProperties(GetConnectionProperties())
                                                .WithCollection(Collection)
                                                .WithWorkItemId(WorkItemId)
                                                .WithFilters(Filters??Array.Empty<PSObject>())
                                                .Process();

            // Passing true writes each element of the result as its own pipeline object.
            WriteObject(result, true);
        }
    }
}
