using System;
using System.Collections;
using System.Linq;
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.Azure.DevOps.Domain;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace Evmeto.Azure.DevOps.Discovery
{
    /// <summary>
    /// Designer for creating work items: collection, project and type are chosen in order before
    /// the field parameters appear.
    /// </summary>
    public class NewWorkItemDesigner : DevOpsDesigner
    {
        public NewWorkItemDesigner(IDevOpsClient devOpsClient) : base(devOpsClient)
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

            // Work item types are listed per project, so this waits for a project.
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

            // Duplicate field instances are removed first, so no field reference name is added
            // twice as a parameter.
            var workItemTypeFieldInstances = GetWorkItemTypeFieldInstances(collection, project, workItemType).
                Distinct(new WorkItemTypeFieldInstanceComparer());

            foreach (var workItemTypeFieldInstance in workItemTypeFieldInstances.ToList())
            {
                try
                {
                    var field = GetWorkItemField(collection, project, workItemTypeFieldInstance.ReferenceName);

                    // only non-read only field can be set by the client
                    // The System.TeamProject and System.WorkItemType fields cannot be updated by the client
                    if (!field.ReadOnly && workItemTypeFieldInstance.ReferenceName != "System.TeamProject" 
                        && workItemTypeFieldInstance.ReferenceName != "System.WorkItemType")
                    {
                        var parameter = context.AddParameter(workItemTypeFieldInstance.ReferenceName)
                            .IsDynamic(true)
                            .WithDataType(GetDataType(field.Type));

                        parameter.WithDisplayName(workItemTypeFieldInstance.Name);
                        parameter.WithDefaultValue(workItemTypeFieldInstance.DefaultValue);

                        // Runs after the default value is set, because whether a field is required
                        // depends on that default.
                        SetIsMandatory(workItemTypeFieldInstance, parameter);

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

        /// <summary>
        /// Title is always required, and area and iteration are never required. Any other field is
        /// required only when AlwaysRequired is set and it has no default; for example a required
        /// field with a default stays optional.
        /// </summary>
        private static void SetIsMandatory(WorkItemTypeFieldInstance workItemTypeFieldInstance, IActivityParameterBuilder parameter)
        {
            switch (workItemTypeFieldInstance.ReferenceName)
            {
                case "System.Title":
                    {
                        parameter.IsMandatory(true);
                    }
                    break;
                case "System.AreaId":
                case "System.IterationId":
                    {
                        parameter.IsMandatory(false);
                    }
                    break;
                default:
                    {
                        if (workItemTypeFieldInstance.AlwaysRequired && !string.IsNullOrEmpty(workItemTypeFieldInstance.DefaultValue))
                        {
                            parameter.IsMandatory(false);
                        }
                        else if (workItemTypeFieldInstance.AlwaysRequired && string.IsNullOrEmpty(workItemTypeFieldInstance.DefaultValue))
                        {
                            parameter.IsMandatory(true);
                        }
                        else
                        {
                            parameter.IsMandatory(false);
                        }
                    }
                    break;
            }
        }
    }
}
