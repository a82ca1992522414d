/*
 * Creates a work item through a PowerShell cmdlet. After the licence check, the project, work item
 * type and field values go to a processor from the factory, along with the connection settings and
 * the optional collection, and the processor's return value is written out as the result.
 */
using System;
using System.Collections;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Commands
{
    [Serializable]
    [Cmdlet(VerbsCommon.New, "DevOpsWorkItem")]
    [OutputType(typeof(int))]
    public class NewWorkItemCommand : DevOpsCommandBase
    {
        /// <summary>
        /// Optional; when it is omitted the property stays null, and null is what WithCollection
        /// receives.
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        /// <summary>
        /// Project, WorkItemType and Values are mandatory, so PowerShell prompts for them or stops
        /// before ProcessRecord runs when they are not supplied.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidateNotNull]
        public string Project { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNull]
        public string WorkItemType { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNull]
        public Hashtable Values { get; set; }

        protected override void ProcessRecord()
        {
            ValidateLicense();

            // Writes the value the processor returns, and the cmdlet declares int as its output.
            // The Values entries are passed through without any check here.
            var newWorkItemId = CommandProcessorFactory
                                .CreateCommandProcessor<NewWorkItemCommandProcessor>()
                                .WithConnectionProperties(GetConnectionProperties())
                                .WithCollection(Collection)
                                .WithProject(Project)
                                .WithWorkItemType(WorkItemType)
                                .WithValues(Values)
                                .Process();

            WriteObject(newWorkItemId);
        }
    }
}
