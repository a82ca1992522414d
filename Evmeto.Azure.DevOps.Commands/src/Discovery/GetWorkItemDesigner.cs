using System;
using System.Collections;
using System.Linq;
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using System.Collections.Generic;

namespace Evmeto.Azure.DevOps.Discovery
{
    /// <summary>
    /// Designer for the get-work-item activity: offers a collection when needed, a search mode, the
    /// inputs for that mode and every field as a possible output.
    /// </summary>
    public class GetWorkItemDesigner : DevOpsDesigner
    {
        public GetWorkItemDesigner(IDevOpsClient devOpsClient) : base(devOpsClient)
        {
            // Necessary constructor: override base constructor with the above parameter
        }

        /// <summary>
        /// True when the field lists at least one operation that GetFilters maps to an operator, so
        /// each field offered as a filter gets a non-empty operator set.
        /// </summary>
        protected bool AreFiltersSupported(WorkItemField field)
        {
            // A field with no supported operations cannot be filtered on, so it never becomes a
            // filter.
            if (!field.SupportedOperations.Any())
            {
                return false;
            }

            // Unrecognised operation names leave this false; one recognised name is enough to make
            // it true.
            bool retVal = false;

            foreach (var operation in field.SupportedOperations)
            {
                switch (operation.ReferenceName)
                {
                    case "SupportedOperations.Equals":
                        retVal = true;
                        break;
                    case "SupportedOperations.NotEquals":
                        retVal = true;
                        break;
                    case "SupportedOperations.GreaterThan":
                        retVal = true;
                        break;
                    case "SupportedOperations.LessThan":
                        retVal = true;
                        break;
                    case "SupportedOperations.GreaterThanEquals":
                        retVal = true;
                        break;
                    case "SupportedOperations.LessThanEquals":
                        retVal = true;
                        break;
                    case "SupportedOperations.Contains":
                    case "SupportedOperations.ContainsWords":
                        retVal = true;
                        break;
                    case "SupportedOperations.NotContains":
                    case "SupportedOperations.NotContainsWords":
                        retVal = true;
                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Folds the field's supported operations into one flag value, for example Equals plus
        /// Contains gives Equality | Like. Keep its cases in step with AreFiltersSupported.
        /// </summary>
        protected FilterOperator GetFilters(WorkItemField field)
        {
            // With no recognised operation the result stays None.
            FilterOperator retVal = FilterOperator.None;

            foreach (var operation in field.SupportedOperations)
            {
                switch (operation.ReferenceName)
                {
                    case "SupportedOperations.Equals":
                        retVal |= FilterOperator.Equality;
                        break;
                    case "SupportedOperations.NotEquals":
                        retVal |= FilterOperator.Inequality;
                        break;
                    case "SupportedOperations.GreaterThan":
                        retVal |= FilterOperator.GreaterThan;
                        break;
                    case "SupportedOperations.LessThan":
                        retVal |= FilterOperator.LessThan;
                        break;
                    case "SupportedOperations.GreaterThanEquals":
                        retVal |= FilterOperator.GreaterThanOrEqual;
                        break;
                    case "SupportedOperations.LessThanEquals":
                        retVal |= FilterOperator.LessThanOrEqual;
                        break;
                    // Both the plain and the word-based contains operations map to the same Like
                    // flag, so having both sets it once.
                    case "SupportedOperations.Contains":
                    case "SupportedOperations.ContainsWords":
                        retVal |= FilterOperator.Like;
                        break;
                    case "SupportedOperations.NotContains":
                    case "SupportedOperations.NotContainsWords":
                        retVal |= FilterOperator.NotLike;
                        break;
                }
            }

            return retVal;
        }

        public override void DesignActivity(IDesignContext context)
        {
            // This method is responsible for creating the workflow designer / PowerShell parameter
            // set from the activity's properties and presenting it to the user (typically in the 
            // Orchestrator web runbook designer) so they may choose the values for Input Parameters 
            // and choose which attributes to return.

            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");

            // Left empty for Azure DevOps Services, where no collection is chosen and the field
            // lookups run without one.
            string collection = string.Empty;
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                // If TFS or Azure DevOps Server, a Collection must be chosen.
                // For Azure DevOps Services, the project is chosen as the core container
                // for the call.
                // See https://docs.microsoft.com/en-us/rest/api/azure/devops/wit/work%20items/list?view=azure-devops-rest-4.1#resource-scopes-and-routing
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

            // With nothing chosen yet the mode falls back to Filters, matching the default the
            // finalizer uses.
            string searchBy = context.Properties.GetValueOrDefault("Search By") ?? "Filters";
            context.AddDiscovery("Search By")
                .WithValue(searchBy)
                .WithValues(new[] { "Filters", "ID", "WIQL" });

            context.AddParameter("Connection")
                // Connection Object Id is stored as a hash table in the runbook's activity data.
                .WithDataType(typeof(Hashtable))
                .IsMandatory(true);

            // ToDictionary throws on a duplicate reference name, so field reference names must be
            // unique across what GetAllFields returns.
            var workItemFields = GetAllFields(collection).ToDictionary(x => x.ReferenceName, x => x);

            // Only one mode's inputs are added, and the finalizer binds the parameter set of the
            // same name; a value outside these three cases adds no search input here.
            switch (searchBy)
            {
                case "ID":
                    context.AddParameter("Work Item ID")
                        .IsMandatory(true)
                        .WithDataType(typeof(int)) // Input property type must be an int32
                        .AllowEmptyString(true);
                    break;
                case "Filters":
                    // Only fields with a mapped operation are offered, so a field whose operations
                    // are all unrecognised is left out of the filters.
                    foreach (var item in workItemFields.Where(x => AreFiltersSupported(x.Value)))
                    {
                        context.AddFilter(item.Key) // Key is the 'logical' name of the property, it must be unique within the object
                            .WithDisplayName(item.Value.Name) // Name of the property that will be displayed
                            .WithDataType(GetDataType(item.Value.Type))
                            .WithOperators(GetFilters(item.Value)); // Set the available filters using a [Flag] enum
                    }
                    break;
                case "WIQL":
                    context.AddParameter("Query")
                        .IsMandatory(true)
                        .WithDataType(typeof(string))
                        .AllowEmptyString(true);
                    break;

            }
                       

            // Prompt the user to set which properties they want the finalizer to output. Regardless
            // of what values the user enters here, additional properties will be added to the
            // finalizer output when calling this activity to include the ParentRunbookId,
            // ParentJobId, IsPartOfLoop, Error and Warnings (when validation has been enabled in
            // the <activity> element of module.xml).
            foreach (var item in workItemFields)
            {
                context.AddOutput(item.Key) // Key is the 'logical' name of the property, it must be unique within the object
                    .WithDisplayName(item.Value.Name) // Name of the property that will be displayed
                    .WithDescription(item.Value.Description) // Description of the property that will be displayed as a tooltip
                    .WithDataType(GetDataType(item.Value.Type));
            }
        }
    }
}
