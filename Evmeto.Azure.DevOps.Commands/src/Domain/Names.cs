/*
 * Holds string constants grouped by use: authentication type values, cmdlet names, Connection
 * hashtable keys, parameter display labels and web service types. Because they are const, their
 * values are built into any code that references them, so a change takes effect only after that
 * code is rebuilt.
 */
using System;

namespace Evmeto.Azure.DevOps.Domain
{
    public static class Names
    {
        /// <summary>
        /// Compared with == against the Connection AuthenticationType entry, so callers must match
        /// case and spacing exactly; the token value contains spaces while the Configuration key
        /// for the token does not.
        /// </summary>
        public static class AuthorizationType
        {
            public const string PersonalAccessToken = "Personal Access Token";
            public const string Windows = "Windows";
            public const string Basic = "Basic";
        }

        /// <summary>
        /// Each name is Verb-Noun as in the Cmdlet attributes; SetWorkItem matches
        /// UpdateWorkItemCommand, which declares Set with DevOpsWorkItem.
        /// </summary>
        public static class Command
        {
            public const string NewWorkItem = "New-DevOpsWorkItem";
            public const string SetWorkItem = "Set-DevOpsWorkItem";
            public const string GetWorkItem = "Get-DevOpsWorkItem";
            public const string RemoveWorkItem = "Remove-DevOpsWorkItem";
            public const string AddAttachmentContent = "Add-DevOpsAttachmentContent";
            public const string GetAttachmentContent = "Get-DevOpsAttachmentContent";
            public const string GetAttachmentInfo = "Get-DevOpsAttachmentInfo";
            public const string RemoveAttachment = "Remove-DevOpsAttachment";
        }

        /// <summary>
        /// Keys looked up in the Connection hashtable by DevOpsCommandBase; renaming one changes
        /// which entry the cmdlets read.
        /// </summary>
        public static class Configuration
        {
            public const string LicenseKey = "LicenseKey";
            public const string WebServiceType = "WebServiceType";
            public const string WebServiceUrl = "WebServiceUrl";
            public const string SpecificationFile = "Specification File";
            public const string Username = "Username";
            public const string Password = "Password";
            public const string PersonalAccessToken = "PersonalAccessToken";
            public const string AuthenticationType = "AuthenticationType";
        }

        /// <summary>
        /// Spaced display labels that differ from the cmdlet property names, for example "Work Item
        /// ID" against WorkItemId.
        /// </summary>
        public static class Parameters
        {
            public const string Connection = "Connection";
            public const string Collection = "Collection";
            public const string Project = "Project";
            public const string WorkItemType = "Work Item Type";
            public const string WorkItemId = "Work Item ID";
            public const string SearchBy = "Search By";
            public const string Query = "Query";
            public const string FileName = "File Name";
            public const string Content = "Content";
            public const string Comment = "Comment";
            public const string AttachmentId = "Attachment ID";
        }

        public static class WebServiceType
        {
            /// <summary>
            /// Marked Obsolete, so references to Tfs are flagged at build time;
            /// GetConnectionProperties passes WebServiceType through without comparing it to these
            /// values.
            /// </summary>
            [Obsolete]
            public const string Tfs = "TFS";
            public const string DevOps = "DevOps";
            public const string DevOpsServer = "DevOps Server";
        }
    }
}
