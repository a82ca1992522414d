using System;
using System.Collections;
using System.Linq;
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Discovery
{
    /// <summary>
    /// Designer for updating work items: each step waits on the one before, collection, then
    /// project, then type, then the fields.
    /// </summary>
    public class UpdateWorkItemDesigner : DevOpsDesigner
    {
        public UpdateWorkItemDesigner(IDevOpsClient devOpsClient) : base(devOpsClient)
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

            // Stays empty for Azure DevOps Services, so projects and fields are looked up without
            // a collection.
            string collection = string.Empty;
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                // If TFS or Azure DevOps Server, a Collection must be chosen.
                // For Azure DevOps Services, the project is chosen as the core container
                // for the call.
                // See https://learn.microsoft.com/en-us/rest/api/azure/devops/wit/fields/list?view=azure-devops-rest-4.1#resource-scopes-and-routing
                collection = context.Properties.GetValueOrDefault("Collection");
                context.AddDiscovery("Collection")
                     .WithValue(collection)
                     .WithValues(GetCollections());

                // Exit if the Collection field has yet to be entered
                if (collection.IsNullOrEmpty())
                {
                    return;
                }
            }

            // The project list depends on the collection, so it is offered only after that has
            // been settled.
            string project = context.Properties.GetValueOrDefault("Project");
            context.AddDiscovery("Project")
                .WithValue(project)
                .WithValues(GetProjects(collection));

            // Project determines fields
            if (project.IsNullOrEmpty())
            {
                return;
            }

            string workItemType = context.Properties.GetValueOrDefault("Work Item Type");

            context.AddDiscovery("Work Item Type")
                .WithValue(workItemType)
                .WithValues(GetWorkItemTypes(collection, project));

            // Work Item Type determines fields
            if (workItemType.IsNullOrEmpty())
            {
                return;
            }


            context.AddParameter("Connection")
                // Connection Object Id is stored as a hash table in the runbook's activity data.
                .WithDataType(typeof(Hashtable))
                .IsMandatory(true);

            // An int array, so the same values can be applied to several work items at once.
            context.AddParameter("Work Item ID")
                .IsMandatory(true)
                .WithDataType(typeof(int[]));


            // Duplicate field instances are removed first, so no field reference name is added
            // twice as a parameter.
            var workItemTypeFieldInstances = GetWorkItemTypeFieldInstances(collection, project, workItemType).
                Distinct(new WorkItemTypeFieldInstanceComparer());

            // Each field needs its own definition lookup to know whether it is read-only and what
            // type it has.
            foreach (var workItemTypeFieldInstance in workItemTypeFieldInstances.ToList())
            {
                try
                {
                    var field = GetWorkItemField(collection, project, workItemTypeFieldInstance.ReferenceName);
            
                    // only non-read only field can be updated by the client
                    // The System.TeamProject and System.WorkItemType fields cannot be updated by the client
                    if (!field.ReadOnly && workItemTypeFieldInstance.ReferenceName != "System.TeamProject" 
                        && workItemTypeFieldInstance.ReferenceName != "System.WorkItemType")
                    {
                        var parameter = context.AddParameter(workItemTypeFieldInstance.ReferenceName)
                            .IsDynamic(true)
                            .WithDataType(GetDataType(field.Type));

                        parameter.WithDisplayName(workItemTypeFieldInstance.Name);
                        parameter.WithDefaultValue(workItemTypeFieldInstance.DefaultValue);
                        // No field is mandatory on update; fields left empty are not required for
                        // the update.
                        parameter.IsMandatory(false);

                        // A pick list is shown only when the type declares allowed values;
                        // otherwise the input is free.
                        if (workItemTypeFieldInstance.AllowedValues?.Any() == true)
                        {
                            parameter.WithValues(workItemTypeFieldInstance.AllowedValues.Select(v => (object)v));
                        } 
                    }
                } // try
                catch (Exception ex) when (ex.Message.Contains("TF51535")) // TF51535: Cannot get work item data for ids *** due to errors encountered when retrieving field definition data for fields *** and *** of projectId. The fields might not be available because the feature was removed from the collection
                {
                    // We're only interested in fields that are available on this collection,
                    // if this field isn't available for this project, that's ok. Eat the 
                    // exception and move on
                }
                catch (Exception ex) when (ex.InnerException != null && ex.InnerException.Message.StartsWith("TF51535"))// TF51535: Cannot get work item data for ids *** due to errors encountered when retrieving field definition data for fields *** and *** of projectId. The fields might not be available because the feature was removed from the collection
                {
                    // We're only interested in fields that are available on this collection,
                    // if this field isn't available for this project, that's ok. Eat the 
                    // exception and move on
                }
            } // foreach
        }
    }
}
