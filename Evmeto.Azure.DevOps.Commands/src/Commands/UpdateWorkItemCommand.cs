/*
 * Implements Set-DevOpsWorkItem: it checks the license, rejects an empty Values hashtable, then
 * runs an update processor with the IDs and field values and writes the IDs back.
 */
using System;
using System.Collections;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Commands
{
    [Cmdlet(VerbsCommon.Set, "DevOpsWorkItem")]
    [OutputType(typeof(int))]
    public class UpdateWorkItemCommand : DevOpsCommandBase
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        [Alias("ID")]
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public int[] WorkItemId { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNull]
        public Hashtable Values { get; set; }

        protected override void ProcessRecord()
        {
            ValidateLicense();

            // Checked after the license but before the connection is parsed, so when the license
            // key is also missing, the license error is the one raised.
            if (Values.Count == 0)
            {
                throw new ArgumentException("You must provde at least one field value.");
            }

            CommandProcessorFactory.CreateCommandProcessor<UpdateWorkItemCommandProcessor>()
                                   .WithConnectionProperties(GetConnectionProperties())
                                   .WithCollection(Collection)
                                   .WithWorkItemId(WorkItemId)
                                   .WithValues(Values)
                                   .Process();

            // Written as one object, so the whole int array goes down the pipeline as a single
            // item.
            WriteObject(WorkItemId);
        }
    }
}
