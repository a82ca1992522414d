/*
 * Retrieves a work item attachment's content through a PowerShell cmdlet. Each bound attachment id
 * passes a licence check and then goes to a processor from the factory, along with the connection
 * settings and the optional collection, and the processor's result is written out.
 */
using System;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Commands
{
    [Serializable]
    [Cmdlet(VerbsCommon.Get, "DevOpsAttachmentContent")]
    [OutputType(typeof(byte[]))]
    public class GetAttachmentContentCommand : DevOpsCommandBase
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        /// <summary>
        /// Bound either from a piped Guid or from a piped object's AttachmentId property, so each
        /// piped item leads to its own ProcessRecord call.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public Guid AttachmentId { get; set; }

        protected override void ProcessRecord()
        {
            ValidateLicense();

            var result = CommandProcessorFactory.CreateCommandProcessor<GetAttachmentContentCommandProcessor>()
                                                .WithConnectionProperties(GetConnectionProperties())
                                                .WithCollection(Collection)
                                                .WithAttachmentId(AttachmentId)
                                                .Process();

            // The content is written as one byte array, not one pipeline object per byte.
            WriteObject(result);
        }
    }
}
