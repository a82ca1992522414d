using System;
using System.Collections;
using System.Collections.Generic;
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using System.Linq;

namespace Evmeto.Azure.DevOps.Discovery
{
    /// <summary>
    /// Designer for removing an attachment from one work item.
    /// </summary>
    public class RemoveAttachmentDesigner : DevOpsDesigner
    {
        public RemoveAttachmentDesigner(IDevOpsClient devOpsClient) : base(devOpsClient)
        {
            // Necessary constructor: override base constructor with the above parameter
        }

        public override void DesignActivity(IDesignContext context)
        {
            // This method is responsible for creating the workflow designer / PowerShell parameter
            // set from the activity's properties and presenting it to the user (typically in the 
            // Orchestrator web runbook designer) so they may choose the values for Input Parameters 
            // and choose which attributes to return.

            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");

            // A collection is asked for only on server-based services; the inputs stay hidden
            // until one is chosen.
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                // If TFS or Azure DevOps Server, a Collection must be chosen.
                var collection = context.Properties.GetValueOrDefault("Collection");
                context.AddDiscovery("Collection")
                     .WithValue(collection)
                     .WithValues(GetCollections());

                // Exit if the Collection field has yet to be entered
                if (collection.IsNullOrEmpty())
                {
                    return;
                }
            }

            context.AddParameter("Connection")
                // Connection Object Id is stored as a hash table in the runbook's activity data.
                .WithDataType(typeof(Hashtable))
                .IsMandatory(true);

            // A single int here, unlike the int array used when adding content.
            context.AddParameter("Work Item ID")
                .IsMandatory(true)
                .WithDataType(typeof(int)); // Input property type must be an int32

            // No data type is set, so the attachment ID is left to the designer framework's
            // default type.
            context.AddParameter("Attachment ID")
                .IsMandatory(true);
        }

    }
}
