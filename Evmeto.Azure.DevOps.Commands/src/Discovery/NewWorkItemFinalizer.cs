/*
 * Checks the choices made in the new-work-item designer and builds the Default parameter set for
 * the command. WebServiceType, then Collection for TFS or DevOps Server, then Project and Work
 * Item Type must each be non-empty, in the same order the designer asks for them. Any missing
 * value throws. Project and type are fixed as constants, and the field values go into a single
 * hashtable.
 */
using System;
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Common;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class NewWorkItemFinalizer : DevOpsFinalizer
    {
        public NewWorkItemFinalizer(IDevOpsClient devOpsClient)
            : base(devOpsClient)
        {

        }

        public override void FinalizeActivity(IFinalizeContext context)
        {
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

            // Where the designer simply returns early on a blank Project or Work Item Type,
            // finalizing throws instead, because both are bound as constants below.
            string project = context.Properties.GetValueOrDefault("Project");
            if (project.IsNullOrEmpty())
            {
                throw ExceptionFactory.EmptyProjectException();
            }

            string workItemType = context.Properties.GetValueOrDefault("Work Item Type");
            if (workItemType.IsNullOrEmpty())
            {
                throw ExceptionFactory.EmptyWorkItemTypeException();
            }

            ICommandActivityBuilder activity = context.UseParameterSet("Default")
                                              .SetParameter("Project").ToConstantValue(project)
                                              .SetParameter("WorkItemType").ToConstantValue(workItemType)
                                              .SetParameter("Connection").ToParameter("Connection")
                                              .SetParameter("Values")
                                              .ToHashTableExpression(new PowerShellFormatProvider());

            if  (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                activity.SetParameter("Collection").ToConstantValue(collection);
            }
        }
    }
}
