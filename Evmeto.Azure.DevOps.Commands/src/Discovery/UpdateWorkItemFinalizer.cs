/*
 * Builds the Default parameter set for the update-work-item activity once WebServiceType and, for
 * TFS or DevOps Server, the Collection are known to be set. Connection and the work item IDs map
 * straight from designer inputs, and the field values become one hashtable.
 */
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Common;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class UpdateWorkItemFinalizer: DevOpsFinalizer
    {
        public UpdateWorkItemFinalizer(IDevOpsClient devOpsClient)
            : base(devOpsClient)
        {

        }

        public override void FinalizeActivity(IFinalizeContext context)
        {
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");

            if (webServiceType.IsNullOrEmpty())
            {
                throw ExceptionFactory.EmptyConnectionFieldException("Specification File");
            }

            string collection = string.Empty;
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                collection = context.Properties.GetValueOrDefault("Collection");
                if (collection.IsNullOrEmpty())
                {
                    throw ExceptionFactory.EmptyCollectionException();
                }
            }

            // Unlike the new-work-item finalizer, this passes neither Project nor Work Item Type,
            // though the designer needs both to list fields. Work Item ID is declared as an int
            // array in the designer, allowing more than one ID.
            ICommandActivityBuilder activity = context.UseParameterSet("Default")
                                              .SetParameter("Connection").ToParameter("Connection")
                                              .SetParameter("WorkItemId").ToParameter("Work Item ID")
                                              .SetParameter("Values").ToHashTableExpression(new PowerShellFormatProvider());

            // Added last and only for TFS or DevOps Server, using the collection already validated
            // above.
            if  (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                activity.SetParameter("Collection").ToConstantValue(collection);
            }
        }
    }
}
