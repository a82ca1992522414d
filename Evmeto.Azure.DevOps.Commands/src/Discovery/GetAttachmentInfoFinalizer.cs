/*
 * Binds the attachment info design to the 'Default' parameter set: Connection and WorkItemId come
 * from the designed parameters, Filters is built only when at least one filter is set, and
 * Collection is fixed for TFS or DevOps Server. An empty WebServiceType, or a server type without
 * a collection, stops finalizing with a DiscoveryException.
 */
using System.Linq;
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Discovery;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class GetAttachmentInfoFinalizer : DevOpsFinalizer
    {
        public GetAttachmentInfoFinalizer(IDevOpsClient devOpsClient) 
            : base(devOpsClient)
        {
        }

        public override void FinalizeActivity(IFinalizeContext context)
        {
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");
            if (webServiceType.IsNullOrEmpty())
                throw ExceptionFactory.EmptyConnectionFieldException("Specification File");

            var collectionName = string.Empty;
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                collectionName = context.Properties.GetValueOrDefault("Collection");
                if (collectionName.IsNullOrEmpty())
                    throw ExceptionFactory.EmptyCollectionException();
            }

            var activityBuilder = context.UseParameterSet("Default")
                .SetParameter("Connection").ToParameter("Connection")
                .SetParameter("WorkItemId").ToParameter("Work Item ID");

            // With no filters set, the Filters parameter is left unbound rather than given an
            // empty expression; when set, the filters are written out with PowerShell formatting.
            if (context.ListFiltersThatAreSet().Any())
                activityBuilder.SetParameter("Filters").ToFilterExpression(new PowerShellFormatProvider());
            
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
                activityBuilder.SetParameter("Collection").ToConstantValue(collectionName);
        }
    }
}
