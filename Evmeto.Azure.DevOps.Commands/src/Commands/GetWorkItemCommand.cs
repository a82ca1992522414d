/*
 * Implements Get-DevOpsWorkItem with three mutually exclusive parameter sets (IDs, a query or
 * filters). It passes all three values to one work-item processor, which gets the unused ones at
 * their defaults, and emits each result separately.
 */
using System;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Commands
{
    [Serializable]
    [Cmdlet(VerbsCommon.Get, "DevOpsWorkItem")]
    [OutputType(typeof(PSObject))]
    public class GetWorkItemCommand : DevOpsCommandBase
    {
        /// <summary>
        /// Belongs only to the WorkItemId set; when the Query or Filters set is chosen this stays
        /// null.
        /// </summary>
        [Alias("ID")]
        [Parameter(ParameterSetName = "WorkItemId", Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public int[] WorkItemId { get; set; }

        /// <summary>
        /// Has no ParameterSetName, so Collection is available in all three sets.
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string Collection { get; set; }

        [Parameter(ParameterSetName = "Query", Mandatory = true)]
        [ValidateNotNull]
        [AllowEmptyString]
        public string Query { get; set; } = string.Empty;

        [Parameter(ParameterSetName = "Filters", Mandatory = true)]
        [ValidateNotNull]
        [AllowEmptyCollection]
        public PSObject[] Filters { get; set; }

        protected override void ProcessRecord()
        {
            ValidateLicense();

            var result = CommandProcessorFactory.CreateCommandProcessor<GetWorkItemCommandProcessor>()
                                                .WithConnectionProperties(GetConnectionProperties())
                                                .WithCollection(Collection)
                                                .WithWorkItemId(WorkItemId)
                                                .WithQuery(Query)
                                                .WithFilters(Filters)
                                                .Process();

            WriteObject(result, true);
        }
    }
}
