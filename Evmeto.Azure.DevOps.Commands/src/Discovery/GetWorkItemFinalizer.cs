/*
 * Builds the command call for the get-work-item activity from the designer's Search By choice. It
 * validates WebServiceType and, for TFS or DevOps Server, the Collection. It then picks one of
 * three parameter sets and binds the matching input. Finally it adds Connection and the fixed
 * collection to whichever set was chosen.
 */
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Common;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class GetWorkItemFinalizer: DevOpsFinalizer
    {
        public GetWorkItemFinalizer(IDevOpsClient devOpsClient)
            : base(devOpsClient)
        {

        }

        public override void FinalizeActivity(IFinalizeContext context)
        {
            // Only a null value becomes Filters, matching the designer's default; an empty string
            // is kept, falls to the default branch and throws.
            var searchBy = context.Properties.GetValueOrDefault("Search By") ?? "Filters";
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");

            if (webServiceType.IsNullOrEmpty())
            {
                throw ExceptionFactory.EmptyConnectionFieldException("Specification File");
            }

            string collection = string.Empty;
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                collection = context.Properties.GetValueOrDefault("Collection");
                if (collection.IsNullOrEmpty())
                {
                    throw ExceptionFactory.EmptyCollectionException();
                }
            }

            // Stays null until the switch picks a set, and the default branch throws, so every
            // path that reaches the Connection mapping has a builder.
            ICommandActivityBuilder activity = null;

            // bind a specific parameter set based on user's designer activity of choice
            switch (searchBy)
            {
                case "ID":
                {
                    activity = context.UseParameterSet("WorkItemId");
                    activity.SetParameter("WorkItemId")
                        .ToParameter("Work Item ID");  // from DesignActivity we name the parameter as 'Work Item ID'
                    break;
                }
                case "WIQL":
                {
                    activity = context.UseParameterSet("Query");
                    activity.SetParameter("Query")
                        .ToParameter("Query");
                    break;
                }
                case "Filters":
                {
                    activity = context.UseParameterSet("Filters");
                    // No designer parameter is named Filters, so this value is produced as a
                    // filter expression through a PowerShell format provider rather than mapped
                    // from one input.
                    activity.SetParameter("Filters")
                        .ToFilterExpression(new PowerShellFormatProvider());
                    break;
                }
                default:
                {
                    throw new DiscoveryException($"Unable to generate PowerShell. Search By '{ searchBy }'" +
                        " is not valid.");
                }
            }
            // mandatory mapping from Connection property to a corresponding Connection parameter
            activity.SetParameter("Connection").ToParameter("Connection");

            // Runs after the switch so the collection reaches whichever of the three sets was
            // chosen; other service types get no Collection parameter.
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                activity.SetParameter("Collection").ToConstantValue(collection);
            }
        }
    }
}
