/*
 * Binds the Remove-DevOpsWorkItem design to the 'Default' parameter set, mapping Connection and
 * WorkItemId to the designed parameters and fixing Collection for TFS or DevOps Server.
 */
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Discovery;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class RemoveWorkItemFinalizer : DevOpsFinalizer
    {
        public RemoveWorkItemFinalizer(IDevOpsClient devOpsClient) 
            : base(devOpsClient)
        {
        }

        public override void FinalizeActivity(IFinalizeContext context)
        {
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");
            // An empty WebServiceType ends finalizing before any binding is made.
            if (webServiceType.IsNullOrEmpty())
                throw ExceptionFactory.EmptyConnectionFieldException("Specification File");

            var collectionName = string.Empty;
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                collectionName = context.Properties.GetValueOrDefault("Collection");
                // For a server type the collection is required; DevOps skips this check and leaves
                // collectionName empty.
                if (collectionName.IsNullOrEmpty())
                    throw ExceptionFactory.EmptyCollectionException();
            }

            var activityBuilder = context.UseParameterSet("Default")
                .SetParameter("Connection").ToParameter("Connection")
                .SetParameter("WorkItemId").ToParameter("Work Item ID");

            // Only server types get a Collection binding; for DevOps the command receives none.
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
                activityBuilder.SetParameter("Collection").ToConstantValue(collectionName);
        }
    }
}
