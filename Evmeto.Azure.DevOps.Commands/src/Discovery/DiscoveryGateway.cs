/*
 * Entry point for design and finalize requests: each request builds a fresh DevOps client from the
 * connection properties, picks the designer or finalizer matching the activity name, and hands the
 * same context to it. Nothing is cached between calls, so every request revalidates the connection
 * settings. The client is built before the activity name is checked, so a bad connection setting
 * is reported ahead of an unknown activity name. CreateDevOpsClient is public and static and can
 * be used on its own to build a client from a property dictionary.
 */
using System;
using System.Collections.Generic;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Discovery;
using Microsoft.TeamFoundation.Common;
using ExceptionFactory = Evmeto.Azure.DevOps.Domain.ExceptionFactory;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class DiscoveryGateway : IDiscoveryGateway
    {

        public void DesignActivity(IDesignContext context)
        {
            // The designer is discarded after this call, and its client is not reused by later
            // requests.
            CreateActivityDesigner(context).DesignActivity(context);
        }

        public void FinalizeActivity(IFinalizeContext context)
        {
            CreateActivityFinalizer(context).FinalizeActivity(context);
        }

        private Exception ActivityNotFoundException(string name)
        {
            return new DiscoveryException($"The command {name} is not a recognized activity.");
        }

        private DevOpsDesigner CreateActivityDesigner(IDesignContext context)
        {
            var devOpsClient = CreateDevOpsClient(context.Properties);

            // Names are matched exactly and case-sensitively, so 'new-devopsworkitem' is rejected;
            // the two switches list the same eight activities, and an activity added to only one
            // of them can be designed but not finalized, or the reverse.
            switch (context.ActivityName)
            {
                case "New-DevOpsWorkItem":
                    return new NewWorkItemDesigner(devOpsClient);
                case "Set-DevOpsWorkItem":
                    return new UpdateWorkItemDesigner(devOpsClient);
                case "Get-DevOpsWorkItem":
                    return new GetWorkItemDesigner(devOpsClient);
                case "Add-DevOpsAttachmentContent":
                    return new AddAttachmentContentDesigner(devOpsClient);
                case "Get-DevOpsAttachmentContent":
                    return new GetAttachmentContentDesigner(devOpsClient);
                case "Get-DevOpsAttachmentInfo":
                    return new GetAttachmentInfoDesigner(devOpsClient);
                case "Remove-DevOpsAttachment":
                    return new RemoveAttachmentDesigner(devOpsClient);
                case "Remove-DevOpsWorkItem":
                    return new RemoveWorkItemDesigner(devOpsClient);
                default:
                    throw ActivityNotFoundException(context.ActivityName);
            }
        }
        
        private DevOpsFinalizer CreateActivityFinalizer(IFinalizeContext context)
        {
            var devOpsClient = CreateDevOpsClient(context.Properties);

            switch (context.ActivityName)
            {
                case "New-DevOpsWorkItem":
                    return new NewWorkItemFinalizer(devOpsClient);
                case "Set-DevOpsWorkItem":
                    return new UpdateWorkItemFinalizer(devOpsClient);
                case "Get-DevOpsWorkItem":
                    return new GetWorkItemFinalizer(devOpsClient);
                case "Add-DevOpsAttachmentContent":
                    return new AddAttachmentContentFinalizer(devOpsClient);
                case "Get-DevOpsAttachmentContent":
                    return new GetAttachmentContentFinalizer(devOpsClient);
                case "Get-DevOpsAttachmentInfo":
                    return new GetAttachmentInfoFinalizer(devOpsClient);
                case "Remove-DevOpsAttachment":
                    return new RemoveAttachmentFinalizer(devOpsClient);
                case "Remove-DevOpsWorkItem":
                    return new RemoveWorkItemFinalizer(devOpsClient);
                default:
                    throw ActivityNotFoundException(context.ActivityName);
            }
        }

        /// <summary>
        /// Validates the connection fields in a fixed order and reports the first problem.
        /// AuthenticationType, WebServiceType and WebServiceUrl are always required, Username and
        /// Password only for Windows or Basic, and PersonalAccessToken only for 'Personal Access
        /// Token'. The service type is checked before the authentication type, so with
        /// WebServiceType 'Git' and AuthenticationType 'OAuth' the caller sees the web service type
        /// error.
        /// </summary>
        public static IDevOpsClient CreateDevOpsClient(IDictionary<string, string> data)
        {
            // A missing key leaves the out value null, which the emptiness check treats like an
            // empty string.
            data.TryGetValue("AuthenticationType", out var authenticationType);
            if (authenticationType.IsNullOrEmpty())
                throw ExceptionFactory.EmptyConnectionFieldException("AuthenticationType");

            data.TryGetValue("WebServiceType", out var webServiceType);
            if (webServiceType.IsNullOrEmpty())
                throw ExceptionFactory.EmptyConnectionFieldException("WebServiceType");

            data.TryGetValue("WebServiceUrl", out var url);
            if (url.IsNullOrEmpty())
                throw ExceptionFactory.EmptyConnectionFieldException("WebServiceUrl");

            data.TryGetValue("Username", out var username);
            if (username.IsNullOrEmpty())
            {
                // For Personal Access Token an empty user name is allowed, since that path passes
                // an empty string instead.
                if (authenticationType == "Windows" || authenticationType == "Basic")
                    throw ExceptionFactory.EmptyConnectionFieldException("Username");
            }
            
            data.TryGetValue("Password", out var password);
            if (password.IsNullOrEmpty())
            {
                if (authenticationType == "Windows" || authenticationType == "Basic")
                    throw ExceptionFactory.EmptyConnectionFieldException("Password");
            }

            data.TryGetValue("PersonalAccessToken", out var personalAccessToken);
            if (personalAccessToken.IsNullOrEmpty() && authenticationType == "Personal Access Token")
                throw ExceptionFactory.EmptyConnectionFieldException("PersonalAccessToken");

            WebServiceType serviceType;
            switch (webServiceType)
            {
                case "DevOps":
                    // The URL is upper-cased before the test, so a DevOps type with a URL ending
                    // in '/tfs' or '/TFS' is rejected and the caller must choose TFS instead.
                    if (url.ToUpper().EndsWith("TFS"))
                        throw ExceptionFactory.InvalidWebServiceTypeForTfsException();

                    serviceType = WebServiceType.DevOps;
                    break;
                case "TFS":
                    serviceType = WebServiceType.Tfs;
                    break;
                case "DevOps Server":
                    serviceType = WebServiceType.DevOpsServer;
                    break;
                default:
                    throw ExceptionFactory.InvalidWebServiceTypeException();
            }

            switch (authenticationType)
            {
                case "Windows":
                    return new DevOpsClient(url, username, password, serviceType, WebAuthenticationType.Windows);
                case "Basic":
                    return new DevOpsClient(url, username, password, serviceType, WebAuthenticationType.Basic);
                case "Personal Access Token":
                    // Token authentication passes an empty user name and puts the token in the
                    // password argument.
                    return new DevOpsClient(url, string.Empty, personalAccessToken, serviceType, WebAuthenticationType.PersonalAccessToken);
                default:
                    throw ExceptionFactory.InvalidAuthenticationTypeException();
            }
        }
    }
}
