/*
 * Turns the settings chosen in the add-attachment designer into the command's Default parameter
 * set. It checks WebServiceType first. For TFS or DevOps Server it then requires a Collection. It
 * maps each designer input onto its command parameter and adds the collection as a fixed value
 * last.
 */
using Evmeto.IntegrationModule.Discovery;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Common;
using Evmeto.Azure.DevOps.Domain;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class AddAttachmentContentFinalizer: DevOpsFinalizer
    {
        public AddAttachmentContentFinalizer(IDevOpsClient devOpsClient)
            : base(devOpsClient)
        {

        }

        public override void FinalizeActivity(IFinalizeContext context)
        {
            var webServiceType = context.Properties.GetValueOrDefault("WebServiceType");

            // A missing or empty WebServiceType stops finalizing with an exception, since every
            // later branch depends on it.
            if (webServiceType.IsNullOrEmpty())
            {
                throw ExceptionFactory.EmptyConnectionFieldException("Specification File");
            }

            string collection = string.Empty;
            // The match is exact and case-sensitive, so any other non-empty value leaves
            // collection empty and binds no Collection parameter. Where the designer just returns
            // when Collection is blank, this step throws instead.
            if (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                collection = context.Properties.GetValueOrDefault("Collection");
                if (collection.IsNullOrEmpty())
                {
                    throw ExceptionFactory.EmptyCollectionException();
                }
            }

            // Each PowerShell parameter name on the left reads the spaced designer name on the
            // right, so both must match their counterparts exactly; Comment is optional in the
            // designer but is mapped all the same.
            ICommandActivityBuilder activity = context.UseParameterSet("Default")
                                              .SetParameter("Connection").ToParameter("Connection")
                                              .SetParameter("WorkItemId").ToParameter("Work Item ID")
                                              .SetParameter("FileName").ToParameter("File Name")
                                              .SetParameter("Content").ToParameter("Content")
                                              .SetParameter("Comment").ToParameter("Comment");
            
            if  (webServiceType == "TFS" || webServiceType == "DevOps Server")
            {
                activity.SetParameter("Collection").ToConstantValue(collection);
            }
        }
    }
}
