/*
 * Describes the inputs of the Get-DevOpsAttachmentContent activity: for TFS or DevOps Server it
 * first offers the collection list from the server, and once a collection is set it adds the
 * mandatory Connection hashtable and an 'Attachment ID' string array, so several attachments can
 * be named at once.
 */
using System.Collections;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Discovery;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class GetAttachmentContentDesigner : DevOpsDesigner
    {
        public GetAttachmentContentDesigner(IDevOpsClient devOpsClient) 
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
                // With no collection yet, design stops here and no parameters are offered.
                if (collection.IsNullOrEmpty()) return;
            }

            context.AddParameter("Connection").WithDataType(typeof(Hashtable)).IsMandatory(true);
            context.AddParameter("Attachment ID").WithDataType(typeof(string[])).IsMandatory(true);
        }
    }
}
