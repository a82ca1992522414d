/*
 * Describes the Get-DevOpsAttachmentInfo activity: a collection choice for TFS or DevOps Server,
 * then the mandatory Connection and a single integer work item ID, filters on the attachment's
 * properties, and the typed outputs each returned attachment carries. Nothing past the collection
 * choice is added until a collection is set.
 */
using System;
using System.Collections;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Discovery;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class GetAttachmentInfoDesigner : DevOpsDesigner
    {
        public GetAttachmentInfoDesigner(IDevOpsClient devOpsClient) 
            : base(devOpsClient)
        {
        }

        public override void DesignActivity(IDesignContext context)
        {
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");
            // The Collection discovery asks the server for its collection list each time this
            // runs.
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                var collection = context.Properties.GetValueOrDefault("Collection");
                context.AddDiscovery("Collection")
                    .WithValue(collection)
                    .WithValues(GetCollections());
                if (collection.IsNullOrEmpty()) return;
            }

            context.AddParameter("Connection").WithDataType(typeof(Hashtable)).IsMandatory(true);
            // Only one work item is inspected per call; the type is int, not an array.
            context.AddParameter("Work Item ID").WithDataType(typeof(int)).IsMandatory(true);
            
            // No data type is set for this filter; the allowed operators are the union of the two
            // flag sets.
            context.AddFilter("attachmentId")
                .WithDisplayName("Attachment ID")
                .WithOperators(FilterOperator.StringEqualityOr | FilterOperator.IntegerOrGreater);
            
            // Both date filters take DateTime values and the date comparison operators.
            context.AddFilter("createdDate")
                .WithDisplayName("Created Date")
                .WithDataType(typeof(DateTime))
                .WithOperators(FilterOperator.DateTimeComparison);
            
            context.AddFilter("modifiedDate")
                .WithDisplayName("Modified Date")
                .WithDataType(typeof(DateTime))
                .WithOperators(FilterOperator.DateTimeComparison);
            
            // Content length is a number, so it takes the equality and numeric comparison operators.
            context.AddFilter("contentLength")
                .WithDisplayName("Content Length")
                .WithDataType(typeof(long))
                .WithOperators(FilterOperator.Equality | FilterOperator.Inequality | FilterOperator.GreaterThan | FilterOperator.LessThan
                               | FilterOperator.GreaterThanOrEqual | FilterOperator.LessThanOrEqual);

            // Comment and name are text filters allowing equality and wildcard matching.
            context.AddFilter("comment")
                .WithDisplayName("Comment")
                .WithOperators(FilterOperator.StringEqualityOr | FilterOperator.StringWildcard);

            context.AddFilter("name")
                .WithDisplayName("Name")
                .WithOperators(FilterOperator.StringEqualityOr | FilterOperator.StringWildcard);
            
            // AttachmentId and ResourceSize are long and the four dates DateTime; Comment and Name
            // are added without a data type.
            context.AddOutput("AttachmentId").WithDataType(typeof(long));
            context.AddOutput("AuthorizedDate").WithDataType(typeof(DateTime));
            context.AddOutput("ResourceCreatedDate").WithDataType(typeof(DateTime));
            context.AddOutput("ResourceModifiedDate").WithDataType(typeof(DateTime));
            context.AddOutput("RevisedDate").WithDataType(typeof(DateTime));
            context.AddOutput("ResourceSize").WithDataType(typeof(long));
            context.AddOutput("Comment");
            context.AddOutput("Name");
        }
    }
}
