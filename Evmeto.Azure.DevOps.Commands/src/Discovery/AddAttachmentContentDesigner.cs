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
    /// Designer for adding attachment content: inputs appear only once any required collection is
    /// known.
    /// </summary>
    public class AddAttachmentContentDesigner : DevOpsDesigner
    {
        public AddAttachmentContentDesigner(IDevOpsClient devOpsClient) : base(devOpsClient)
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

            // Only TFS and DevOps Server need a collection; any other service type, including an
            // unset one, goes straight to the inputs.
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                // If TFS or Azure DevOps Server, a Collection (not project) must be chosen.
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

            // Declared as an int array, so one attachment can be aimed at several work items.
            context.AddParameter("Work Item ID")
                .WithDataType(typeof(int[]))
                .IsMandatory(true);

            context.AddParameter("File Name")
                .WithDataType(typeof(string))
                .IsMandatory(true);

            context.AddParameter("Content")
                .WithDataType(typeof(byte[]))
                .IsMandatory(true);

            // The only optional input; the finalizer still maps it, so an empty value is passed
            // through.
            context.AddParameter("Comment")
                .WithDataType(typeof(string))
                .IsMandatory(false);
        }

    }
}
