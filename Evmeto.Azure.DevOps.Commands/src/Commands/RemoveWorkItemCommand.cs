/*
 * Deletes work items through a PowerShell cmdlet. The ids, bound directly or from the pipeline,
 * are passed after the licence check to the delete processor, along with the connection settings
 * and the optional collection.
 */
using System.Management.Automation;
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Azure.DevOps.Commands.Commands;

namespace Evmeto.Azure.DevOps.Commands
{
    [Cmdlet(VerbsCommon.Remove, "DevOpsWorkItem")]
    public class RemoveWorkItemCommand : DevOpsCommandBase
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        /// <summary>
        /// Declared as an array, so ids given as an argument reach one ProcessRecord call together,
        /// while piped ids arrive one per call, each as a one-element array.
        /// </summary>
        [Alias("ID")]
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public int[] WorkItemId { get; set; }

        protected override void ProcessRecord()
        {
            ValidateLicense();

            // An empty WorkItemId array is allowed through to the processor. Output is always
            // none.
            CommandProcessorFactory.CreateCommandProcessor<DeleteWorkItemCommandProcessor>()
                                   .WithConnectionProperties(GetConnectionProperties())
                                   .WithCollection(Collection)
                                   .WithWorkItemId(WorkItemId)
                                   .Process();
        }
    }
}
