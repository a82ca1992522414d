/*
 * Turns the attachment content design into the 'Default' parameter set, binding Connection and
 * AttachmentId to the designed parameters and, for TFS or DevOps Server, fixing Collection to the
 * chosen name. Finalizing fails when WebServiceType is empty or when a server type has no
 * collection.
 */
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Discovery;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class GetAttachmentContentFinalizer : DevOpsFinalizer
    {
        public GetAttachmentContentFinalizer(IDevOpsClient devOpsClient) 
            : base(devOpsClient)
        {
        }

        public override void FinalizeActivity(IFinalizeContext context)
        {
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");
            if (webServiceType.IsNullOrEmpty())
                throw ExceptionFactory.EmptyConnectionFieldException("Specification File");

            // Stays empty for DevOps, where no Collection parameter is set at all.
            var collectionName = string.Empty;
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                collectionName = context.Properties.GetValueOrDefault("Collection");
                if (collectionName.IsNullOrEmpty())
                    throw ExceptionFactory.EmptyCollectionException();
            }

            var activityBuilder = context.UseParameterSet("Default")
                .SetParameter("Connection").ToParameter("Connection")
                .SetParameter("AttachmentId").ToParameter("Attachment ID");

            // The collection is written as a constant, so the command runs against the collection
            // picked at design time.
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
                activityBuilder.SetParameter("Collection").ToConstantValue(collectionName);
        }
    }
}
