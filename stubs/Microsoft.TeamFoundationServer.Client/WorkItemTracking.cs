// Stand-in for Microsoft's Azure DevOps .NET client: work item tracking, its models and attachments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient : VssHttpClientBase
    {
        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials)
            : base(baseUrl, credentials)
        {
        }

        public Task<List<WorkItemType>> GetWorkItemTypesAsync(string project)
        {
            return GetListAsync<WorkItemType>(Escape(project) + "/_apis/wit/workitemtypes");
        }

        public Task<WorkItemType> GetWorkItemTypeAsync(string project, string type)
        {
            return SendAsync<WorkItemType>(HttpMethod.Get, Escape(project) + "/_apis/wit/workitemtypes/" + Escape(type));
        }

        public Task<List<WorkItemTypeFieldInstance>> GetWorkItemTypeFieldsAsync(string project, string type, WorkItemTypeFieldsExpandLevel expand)
        {
            return GetListAsync<WorkItemTypeFieldInstance>(Escape(project) + "/_apis/wit/workitemtypes/" + Escape(type) + "/fields?$expand=" + Enum(expand));
        }

        public Task<WorkItemField> GetFieldAsync(string fieldNameOrRefName)
        {
            return SendAsync<WorkItemField>(HttpMethod.Get, "_apis/wit/fields/" + Escape(fieldNameOrRefName));
        }

        public Task<List<WorkItemField>> GetWorkItemFieldsAsync()
        {
            return GetListAsync<WorkItemField>("_apis/wit/fields");
        }

        public Task<WorkItem> GetWorkItemAsync(int id, WorkItemExpand? expand = null)
        {
            return SendAsync<WorkItem>(HttpMethod.Get, $"_apis/wit/workitems/{id}?$expand={Enum(expand ?? WorkItemExpand.None)}");
        }

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql, bool? timePrecision = null)
        {
            return SendAsync<WorkItemQueryResult>(HttpMethod.Post, $"_apis/wit/wiql?timePrecision={timePrecision == true}", wiql);
        }

        public async Task<List<WorkItem>> GetWorkItemsBatchAsync(WorkItemBatchGetRequest request)
        {
            return (await SendAsync<ListAnswer<WorkItem>>(HttpMethod.Post, "_apis/wit/workitemsbatch", request).ConfigureAwait(false)).Value;
        }

        public Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument document, Guid project, string type)
        {
            return SendAsync<WorkItem>(HttpMethod.Post, project + "/_apis/wit/workitems/$" + Escape(type), document, "application/json-patch+json");
        }

        public Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id)
        {
            return SendAsync<WorkItem>(HttpMethod.Patch, $"_apis/wit/workitems/{id}", document, "application/json-patch+json");
        }

        public Task<WorkItemDelete> DeleteWorkItemAsync(int id, bool? destroy = null)
        {
            return SendAsync<WorkItemDelete>(HttpMethod.Delete, $"_apis/wit/workitems/{id}?destroy={destroy == true}");
        }

        public Task<AttachmentReference> CreateAttachmentAsync(Stream uploadStream, string fileName)
        {
            var content = new StreamContent(uploadStream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return SendAsync<AttachmentReference>(HttpMethod.Post, "_apis/wit/attachments?fileName=" + Escape(fileName), content);
        }

        public async Task<AttachmentReference> CreateAttachmentAsync(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return await CreateAttachmentAsync(stream, Path.GetFileName(fileName)).ConfigureAwait(false);
            }
        }

        public async Task<Stream> GetAttachmentContentAsync(Guid id)
        {
            var response = await SendAsync(HttpMethod.Get, $"_apis/wit/attachments/{id}").ConfigureAwait(false);
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        private static string Enum<T>(T value) where T : struct, System.Enum => JsonConvert.SerializeObject(value, JsonSettings).Trim('"');
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public enum FieldType
    {
        String,
        Integer,
        DateTime,
        Html,
        TreePath,
        History,
        Double,
        Guid,
        Boolean,
        Identity,
        PicklistString,
        PicklistInteger,
        PicklistDouble
    }

    /// <summary>
    /// The public library's WorkItemExpand also has Fields, Links and All; this stub defines only
    /// None and Relations, so only those two can be asked for.
    /// </summary>
    public enum WorkItemExpand
    {
        None,
        Relations
    }

    /// <summary>
    /// The library's enum also has None, DependentFields and All; in this stub AllowedValues is the
    /// only member.
    /// </summary>
    public enum WorkItemTypeFieldsExpandLevel
    {
        AllowedValues
    }

    public class WorkItemFieldOperation
    {
        public string ReferenceName { get; set; }
    }

    public class WorkItemField
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public FieldType Type { get; set; }

        public bool ReadOnly { get; set; }

        public string Description { get; set; }

        public IList<WorkItemFieldOperation> SupportedOperations { get; set; } = new List<WorkItemFieldOperation>();
    }

    public class WorkItemTypeFieldInstance
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public bool AlwaysRequired { get; set; }

        public string DefaultValue { get; set; }

        public string[] AllowedValues { get; set; }
    }

    public class WorkItemType
    {
        public string Name { get; set; }

        public IEnumerable<WorkItemTypeFieldInstance> Fields { get; set; }
    }

    public class WorkItemRelation
    {
        public string Rel { get; set; }

        public string Url { get; set; }

        public IDictionary<string, object> Attributes { get; set; }
    }

    public class WorkItem
    {
        public int? Id { get; set; }

        public IDictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();

        public IList<WorkItemRelation> Relations { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
    }

    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference> WorkItems { get; set; }
    }

    public class WorkItemBatchGetRequest
    {
        public IEnumerable<int> Ids { get; set; }

        public IEnumerable<string> Fields { get; set; }

        [JsonProperty("$expand")]
        public WorkItemExpand? Expand { get; set; }
    }

    /// <summary>
    /// The library's WorkItemDelete carries details of the deleted item, such as its id and name;
    /// this stub's has no members, so a delete result here holds nothing.
    /// </summary>
    public class WorkItemDelete
    {
    }

    public class AttachmentReference
    {
        public Guid Id { get; set; }

        public string Url { get; set; }
    }
}
