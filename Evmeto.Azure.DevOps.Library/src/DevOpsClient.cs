/*
 * Wraps the Azure DevOps / Team Foundation Server .NET client libraries in blocking calls
 * addressed by collection name. The constructor fixes the credentials once and may widen the
 * process-wide TLS settings. Each public method builds a fresh VssConnection from ServerUrl plus
 * the collection name, asks it for a typed HTTP client and waits on the returned task. Several
 * methods reuse others: GetWorkItems calls GetAllFields, CreateWorkItem calls GetTeamProject, and
 * the name helpers project their results from the list methods. The instance holds no state
 * besides ServerUrl, WebServiceType and the credentials, so no call order is required.
 */
namespace Evmeto.Azure.DevOps.Library
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Microsoft.TeamFoundation.Core.WebApi;
    using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
    using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
    using Microsoft.VisualStudio.Services.Common;
    using Microsoft.VisualStudio.Services.WebApi;
    using Microsoft.VisualStudio.Services.WebApi.Patch;
    using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

    public class DevOpsClient : IDevOpsClient
    {
        /// <summary>
        /// Read again on every call, so changing it redirects all later requests; collection
        /// methods trim one trailing slash set before appending the collection name.
        /// </summary>
        public string ServerUrl { get; set; }

        public WebServiceType WebServiceType { get; set; }

        /// <summary>
        /// Chosen once in the constructor and handed to every VssConnection this instance creates.
        /// </summary>
        private readonly VssCredentials _credentials;

        /// <summary>
        /// new Uri throws for a null or malformed serverUrl before any field is set, so no
        /// half-built client is returned.
        /// </summary>
        public DevOpsClient(string serverUrl, string userName, string password, WebServiceType webServiceType, WebAuthenticationType authenticationType)
        {
            // Specifying the security protocol is required in recent versions of Team Foundation Server, which default to
            // TLS 1.2 enabled connections only. This may throw an error
            //  > A call to SSPI failed, see inner exception
            // Where the authenticating machine does not default to TLS 1.2. In order to preserve backward compatibility with
            // server versions prior to TLS 1.2 being the default, this SecurityProtocol will only be added when interacting with
            // an https endpoint.
            if (new Uri(serverUrl).Scheme == Uri.UriSchemeHttps)
            {
                // The |= keeps whatever protocols are already enabled and adds TLS 1.2;
                // ServicePointManager is static, so the change applies to the whole process and
                // persists after this object is gone.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }

            WebServiceType = webServiceType;
            ServerUrl = serverUrl;

            // Set up the credentials
            switch (authenticationType)
            {
                // Wraps the user name and password as a Windows (integrated) credential rather
                // than an HTTP Basic header.
                case WebAuthenticationType.Windows:
                    _credentials = new VssCredentials(new WindowsCredential(new NetworkCredential(userName, password)));
                    break;
                
                // Sends userName and password as an HTTP Basic authorization header.
                case WebAuthenticationType.Basic:
                    _credentials = new VssCredentials(new VssBasicCredential(new NetworkCredential(userName, password)));
                    break;

                // The token travels as the Basic password with an empty user name, so the userName
                // argument is ignored in this mode.
                case WebAuthenticationType.PersonalAccessToken:
                    // If using an old account with no Azure login, set the username to an empty string
                    _credentials = new VssCredentials(new VssBasicCredential(string.Empty, password));
                    break;
            }
        }

        #region Public instance methods

        /// <summary>
        /// Uses ServerUrl itself as the connection root, without a collection suffix; lists
        /// collection references, then fetches each full collection by id, one request per
        /// collection in sequence.
        /// </summary>
        public IEnumerable<Microsoft.TeamFoundation.Core.WebApi.TeamProjectCollection> GetTeamProjectCollections()
        {
            var vssConnection = GetVssConnection(ServerUrl);
            var projectCollectionHttpClient = vssConnection.GetClient<ProjectCollectionHttpClient>();

            // ToList forces every per-collection request to run before returning, so the caller
            // gets a finished list rather than a lazy query that would hit the server on each
            // enumeration.
            return projectCollectionHttpClient.GetProjectCollections()
                .Result.Select(projectCollectionReference =>
                    projectCollectionHttpClient.GetProjectCollection(projectCollectionReference.Id.ToString())
                        .Result)
                .ToList();
        }

        public IEnumerable<TeamProject> GetTeamProjects(string collectionName)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var projectHttpClient = vssConnection.GetClient<ProjectHttpClient>();

            // https://docs.microsoft.com/en-us/dotnet/api/microsoft.teamfoundation.core.webapi.projecthttpclient?view=vsts-dotnet-sdk-2.2.0
            // no async version of GetProjects exists in ProjectHttpClient
            return projectHttpClient.GetProjects().Result.Select(projectReference =>
                projectHttpClient.GetProject(projectReference.Id.ToString()).Result).ToList().OrderBy(p => p.Name);
        }

        public TeamProject GetTeamProject(string collectionName, string projectName)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var projectHttpClient = vssConnection.GetClient<ProjectHttpClient>();

            // The string passed to GetProject is the project name here, whereas GetTeamProjects
            // passes an id string.
            return projectHttpClient.GetProject(projectName).Result;
        }

        public IEnumerable<WorkItemType> GetWorkItemTypes(string collectionName, string projectName)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient =vssConnection.GetClient<WorkItemTrackingHttpClient>();

            return workItemTrackingHttpClient.GetWorkItemTypesAsync(projectName).Result.ToList(); 
        }

        public WorkItemField GetField(string collectionName, string fieldName)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();
           
            // GetAwaiter().GetResult() rethrows the original service exception, whereas the
            // .Result calls elsewhere in this class wrap failures in an AggregateException.
            return workItemTrackingHttpClient.GetFieldAsync(fieldName).GetAwaiter().GetResult();

        }

        public List<WorkItemField> GetAllFields(string collectionName)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // Each returned field is cast to WorkItemField and copied into a new list, so an empty
            // collection yields an empty list.
            return workItemTrackingHttpClient.GetWorkItemFieldsAsync().Result.Select(f=>(WorkItemField)f).ToList();
        }

        public List<WorkItemField> GetAllProjectFields(string collectionName, string projectName, string workItemType)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // Costs one request for the type plus one GetFieldAsync per field, for example 41
            // requests for a type with 40 fields; GroupBy on ReferenceName then keeps only the
            // first copy of any repeated field.
            return workItemTrackingHttpClient.GetWorkItemTypeAsync(projectName, workItemType).Result.Fields.Select(f => workItemTrackingHttpClient.GetFieldAsync(f.ReferenceName).Result).GroupBy(x => x.ReferenceName).Select(g=>g.First()).ToList();
        }

        public WorkItem GetWorkItem(string collectionName, int workitemId, WorkItemExpand expand)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();
            return workItemTrackingHttpClient.GetWorkItemAsync(workitemId, expand: expand).GetAwaiter().GetResult();
        }

        public List<WorkItem> GetWorkItems(string collectionName, string query)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            var wiql = new Wiql() { Query = query };
            var queryResult = workItemTrackingHttpClient.QueryByWiqlAsync(wiql, true);
            // When the query result has no WorkItems list, ids is empty, no batch is requested and
            // an empty list is returned, though GetAllFields below still runs.
            var ids = queryResult.Result.WorkItems?.Select(w => w.Id).ToList() ?? new List<int>();

            var workitems = new List<WorkItem>();

            // Get all field definitions and extract their reference name to retrieve corresponding values.
            // Otherwise, only the ones with a value different than null/0/empty string are retrieved.
            var allFields = GetAllFields(collectionName).Select(f => f.ReferenceName).ToList();

            // Pages through the ids in steps of 200; for example 450 ids give index 0, 200 and 400
            // and batches of 200, 200 and 50.
            for (int index = 0; index < ids.Count; index += 200)
            {
                // 200 is the API limit
                var page = ids.Skip(index).Take(200).ToList();
                // Every batch asks for the full collection field list, with no expansion of
                // relations or links.
                var batchRequest = new WorkItemBatchGetRequest() { Ids = page, Fields = allFields, Expand = WorkItemExpand.None };
                var newWorkitems = workItemTrackingHttpClient.GetWorkItemsBatchAsync(batchRequest).Result;

                foreach(var workitem in newWorkitems)
                {
                    foreach(var fieldName in allFields)
                    {
                        // Adding missing keys with a null value gives every returned work item the
                        // same field key set, whatever the server chose to omit.
                        if(!workitem.Fields.ContainsKey(fieldName))
                            workitem.Fields[fieldName] = null;
                    }
                }

                // Batches are appended in page order, so items follow the order of the query's ids
                // page by page.
                workitems.AddRange(newWorkitems);
            }

            return workitems;
        }

        public int? CreateWorkItem(string collectionName, string projectName, string workItemType, JsonPatchDocument patchDocument)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();
            // GetTeamProject opens a second connection to turn the project name into the project
            // Id that the create call needs.
            var project = GetTeamProject(collectionName, projectName);

            // Returns the server-assigned Id of the created work item; a failed create surfaces as
            // an exception from .Result rather than a null return.
            return workItemTrackingHttpClient.CreateWorkItemAsync(patchDocument, project.Id, workItemType).Result.Id;
        }

        public void UpdateWorkItem(string collectionName, int workItemId, JsonPatchDocument patchDocument)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // The updated work item is discarded; waiting on .Result only makes the call block and
            // surfaces any failure to the caller.
            _ = workItemTrackingHttpClient.UpdateWorkItemAsync(patchDocument, workItemId).Result;
        }

        public void DeleteWorkItem(string collectionName, int workItemId, bool destroy = false)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // With destroy false the item goes to the recycle bin; with true it is removed
            // permanently.
            _ = workItemTrackingHttpClient.DeleteWorkItemAsync(workItemId, destroy).Result;
        }

        /// <summary>
        /// Works in two requests: first uploads the bytes as an attachment, then patches the work
        /// item to link it; if the second request throws, the uploaded attachment already exists
        /// but is not linked.
        /// </summary>
        public Guid AddAttachment(string collectionName, int workItemId, string fileName, byte[] content, string comment)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            var attachment = workItemTrackingHttpClient.CreateAttachmentAsync(new MemoryStream(content), fileName).Result;
            var patchDocument = new JsonPatchDocument()
                    {
                        new JsonPatchOperation()
                        {
                            // The JSON Patch path "/relations/-" appends a new relation at the end
                            // of the relations array, so existing relations are kept.
                            Operation = Operation.Add,
                            Path = "/relations/-",
                            Value = new
                            {
                                rel = "AttachedFile",
                                url = attachment.Url,
                                attributes = new
                                {
                                    comment = comment
                                }
                            }
                        }
                    };

            _ = workItemTrackingHttpClient.UpdateWorkItemAsync(patchDocument, workItemId).Result;

            return attachment.Id;
        }

        public byte[] GetAttachment(string collectionName, Guid attachmentId)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // The whole attachment is copied into memory before returning, so its size is bounded
            // by available memory.
            using (var stream = workItemTrackingHttpClient.GetAttachmentContentAsync(attachmentId).Result)
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);

                return memoryStream.ToArray();
            }
        }

        public Guid UploadAttachment(string collectionName, string filePath)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // Reads the file at filePath from local disk and uploads it; the attachment is not
            // linked to any work item until a later update adds a relation.
            var attachment = workItemTrackingHttpClient.CreateAttachmentAsync(filePath).Result;

            return attachment.Id;
        }

        public void DownloadAttachment(string collectionName, Guid attachmentId, string fileFullPath)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // FileMode.Create overwrites an existing file at fileFullPath or creates a new one.
            using (var stream = workItemTrackingHttpClient.GetAttachmentContentAsync(attachmentId).Result)
            using (var fileStream = new FileStream(fileFullPath, FileMode.Create, FileAccess.ReadWrite))
            {
                stream.CopyTo(fileStream);
            }
        }

        public List<WorkItemTypeFieldInstance> GetWorkItemTypeFieldInstances(string collectionName, string projectName, string workItemTypeName)
        {
            var vssConnection = GetVssConnection(ServerUrl.TrimEnd('/') + "/" + collectionName);
            var workItemTrackingHttpClient = vssConnection.GetClient<WorkItemTrackingHttpClient>();

            // The AllowedValues expand level asks the server to include each field's allowed
            // values in the returned instances.
            return workItemTrackingHttpClient.GetWorkItemTypeFieldsAsync(projectName, workItemTypeName, WorkItemTypeFieldsExpandLevel.AllowedValues).Result;
        }

        #endregion Public instance methods

        #region Public methods

        public List<string> GetTeamCollectionNames()
        {
            // Makes the same per-collection requests as GetTeamProjectCollections and keeps only
            // each collection's Name.
            return GetTeamProjectCollections().Select(collection => collection.Name).ToList();
        }

        public List<string> GetTeamProjectNames(string collectionName)
        {
            // Inherits the Name ordering from GetTeamProjects.
            return GetTeamProjects(collectionName).Select(project => project.Name).ToList();
        }

        public List<string> GetWorkItemTypeNames(string collectionName, string projectName)
        {
            // don't sort workItemTypes directly, because the comparison IList<WorkItemType>.Sort(Comparison<WorkItemType>) is ambiguous in .Net 3.5
            List<string> workItemTypes = GetWorkItemTypes(collectionName, projectName).Select(workItemType => workItemType.Name).ToList();
            // List<string>.Sort uses the default string comparer, so the order is
            // culture-sensitive.
            workItemTypes.Sort();
            return workItemTypes;
        }

        public List<string> GetWorkItemTypeFieldInstanceNames(string collectionName, string projectName, string workItemTypeName)
        {
            // Keeps only the Name of each field instance, in the order the server returned them.
            return GetWorkItemTypeFieldInstances(collectionName, projectName, workItemTypeName).Select(workItemTypeFieldInstance => workItemTypeFieldInstance.Name).ToList();
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// A new connection is built on every call, so nothing is reused between calls except the
        /// credentials and the URL rules above.
        /// </summary>
        private VssConnection GetVssConnection(string url)
        {
            return new VssConnection(new Uri(url), _credentials);
        }

        #endregion Private methods
    }
}
