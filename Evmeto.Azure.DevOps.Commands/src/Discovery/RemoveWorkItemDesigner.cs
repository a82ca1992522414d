/*
 * Describes the Remove-DevOpsWorkItem activity: for TFS or DevOps Server a collection choice
 * filled from the server, and once a collection is set, the mandatory Connection and work item
 * IDs.
 */
using System.Collections;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Discovery;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class RemoveWorkItemDesigner : DevOpsDesigner
    {
        public RemoveWorkItemDesigner(IDevOpsClient devOpsClient) 
            : base(devOpsClient)
        {
        }

        public override void DesignActivity(IDesignContext context)
        {
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                var collection = context.Properties.GetValueOrDefault("Collection");
                context.AddDiscovery("Collection")
                    .WithValue(collection)
                    .WithValues(GetCollections());
                // Without a collection the parameters are withheld.
                if (collection.IsNullOrEmpty()) return;
            }

            context.AddParameter("Connection").WithDataType(typeof(Hashtable)).IsMandatory(true);
            // An int array, so one call can remove several work items.
            context.AddParameter("Work Item ID").IsMandatory(true).WithDataType(typeof(int[]));
        }
    }
}
